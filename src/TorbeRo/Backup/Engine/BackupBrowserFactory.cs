using TorbeRo.Backup.Engine.BackupBrowser;
using TorbeRo.Backup.Engine.Cloud.Connection;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Opens browsers of the disk-image backups stored in an account.
	/// </summary>
	public static class BackupBrowserFactory
	{
		/// <summary>
		/// A browser of the account's disk-image backups. Their manifests are stored unencrypted, so
		/// the browser reads them whatever the password and its form.
		/// </summary>
		public static DiskImageBrowser Create( BaseConnection connection, string password, bool passwordIsPlain )
		{
			return new DiskImageBrowser( connection, password );
		}

		/// <summary>
		/// A browser for the export of block-level versions, with the decryption password of the
		/// engine's advanced options; the session flags change nothing in what it finds.
		/// </summary>
		public static DiskImageBrowser CreateForExport( BaseConnection connection, bool readOnly, bool useCache )
		{
			return new DiskImageBrowser( connection, AdvancedOptions.Instance.DecryptionPassword );
		}
	}
}
