using System.Resources;

namespace TorbeRo.Backup.Product
{
	/// <summary>
	/// The product's settings, read from Resources.resx beside this file.
	/// </summary>
	public static class Resources
	{
		private static readonly ResourceManager Manager = new ResourceManager( "TorbeRo.Backup.Product.Resources", typeof( Resources ).Assembly );

		/// <summary>
		/// Whether server-side encryption is offered for the managed storage.
		/// </summary>
		public static bool AllowSSE { get { return bool.Parse( Manager.GetString( "AllowSSE" ) ); } }

		/// <summary>
		/// Whether the infrequent-access storage classes are offered for the managed storage.
		/// </summary>
		public static bool AllowStandardIA { get { return bool.Parse( Manager.GetString( "AllowStandardIA" ) ); } }

		public static string ProductIDSystemImage { get { return Manager.GetString( "ProductIDSystemImage" ); } }
	}
}
