using System;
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
		/// A browser that opens encrypted images with the password; an encoded password
		/// (passwordIsPlain false) is not supported yet.
		/// </summary>
		public static DiskImageBrowser Create( BaseConnection connection, string password, bool passwordIsPlain )
		{
			if ( !passwordIsPlain )
			{
				throw new NotImplementedException();
			}
			return new DiskImageBrowser( connection, password );
		}

		/// <summary>
		/// A browser for the export of block-level versions, opened with the flags of a
		/// <see cref="BackupSession"/>.
		/// </summary>
		public static DiskImageBrowser A( BaseConnection connection, bool readOnly, bool useCache )
		{
			throw new NotImplementedException();
		}
	}
}
