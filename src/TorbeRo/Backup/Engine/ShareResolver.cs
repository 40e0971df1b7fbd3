using TorbeRo.Backup.Engine.Cloud.Connection;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Finds the network share (\\server\share) an account's backups are on.
	/// </summary>
	public static class ShareResolver
	{
		/// <summary>
		/// The share of the account's BackupPath, or else of a file system account's folder; null
		/// when neither is on a network share.
		/// </summary>
		public static string GetNetworkShare( BaseConnection connection )
		{
			string share = GetShareOfPath( connection.BackupPath );
			var folderAccount = connection as FileSystemConnection;
			if ( share == null && folderAccount != null )
				share = GetShareOfPath( folderAccount.Path );
			return share;
		}

		public static string GetShareNameInUrl( BaseConnection connection )
		{
			return GetNetworkShare( connection );
		}

		/// <summary>
		/// The \\server\share start of a UNC path (either slash), or null for any other path.
		/// </summary>
		private static string GetShareOfPath( string path )
		{
			if ( string.IsNullOrEmpty( path ) )
				return null;
			string unc = path.Replace( '/', '\\' );
			if ( !unc.StartsWith( @"\\" ) || unc.StartsWith( @"\\?\" ) || unc.StartsWith( @"\\.\" ) )
				return null;
			string[] parts = unc.Substring( 2 ).Split( new[] { '\\' }, 3 );
			if ( parts.Length < 2 || parts[ 0 ].Length == 0 || parts[ 1 ].Length == 0 )
				return null;
			return @"\\" + parts[ 0 ] + @"\" + parts[ 1 ];
		}
	}
}
