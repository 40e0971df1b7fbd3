using System.IO;
using TorbeRo.Backup.Engine.Utils;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Names the program gives things by default.
	/// </summary>
	public static class DefaultNames
	{
		/// <summary>
		/// The storage type name of the managed backup service's storage.
		/// </summary>
		public static string GetMbsStorageType()
		{
			return "MBS";
		}

		/// <summary>
		/// Applies the defaults kept in the given program folder: stores the edition its installation
		/// configuration names. Nothing changes when the folder has none.
		/// </summary>
		public static void ApplyInstallationDefaults( string folder )
		{
			var file = Path.Combine( folder, TordaFenBackupConfig.ConfigFileName );
			if ( !File.Exists( file ) )
				return;
			TordaFenBackupConfig.LoadConfig( file );
			LicenseData.Instance.DefaultProductID = TordaFenBackupConfig.Edition;
			LicenseData.Instance.Save();
		}
	}
}
