using System.Collections.Generic;
using System.Linq;
using TorbeRo.Backup.Engine.Utils;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// An edition of the product: its code, its name and what it offers.
	/// </summary>
	public class LicensedProduct
	{
		/// <summary>
		/// The editions there are. The first, the unmanaged full edition, is the default.
		/// </summary>
		public static readonly IList<ProductItem> Editions = new List<ProductItem>
		{
			new ProductItem { Code = "FULL", Name = "full", Offered = true, ImageBased = true, Databases = true },
			new ProductItem { Code = "FREE", Name = "free", Offered = true, Limited = true },
			new ProductItem { Code = "MANAGED", Name = "managed", Managed = true, ImageBased = true, Databases = true },
			new ProductItem { Code = "SystemImage", Name = "systemimage", ImageBased = true },
		};

		/// <summary>
		/// The edition the program's own commands stored, else the one the installed configuration
		/// names, else the default one.
		/// </summary>
		public static ProductItem Current
		{
			get
			{
				return Editions.FirstOrDefault( e => e.Code == LicenseData.Instance.DefaultProductID )
					?? Editions.FirstOrDefault( e => e.Code == TordaFenBackupConfig.Edition ) ?? Editions[ 0 ];
			}
		}

		public string Code { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// Run for a managed-backup-service provider: accounts and licences come from the service.
		/// </summary>
		public bool Managed { get; set; }

		/// <summary>
		/// The free edition, with the paid features left out.
		/// </summary>
		public bool Limited { get; set; }

		public bool ImageBased { get; set; }

		public bool Databases { get; set; }

		/// <summary>
		/// The edition's code.
		/// </summary>
		public string A() { return Code; }

		public void A( string code ) { Code = code; }

		/// <summary>
		/// The edition's name, as a user types it.
		/// </summary>
		public string b() { return Name; }
	}
}
