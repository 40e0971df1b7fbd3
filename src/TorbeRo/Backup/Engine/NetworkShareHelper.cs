using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorbeRo.Backup.Engine.Cloud.Connection;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Questions about accounts that store on network shares.
	/// </summary>
	public static class NetworkShareHelper
	{
		/// <summary>
		/// True when the stored account with this account ID keeps its backups on a network share.
		/// </summary>
		public static bool IsNetworkShare( string accountId )
		{
			BaseConnection account = EngineSettings.Instance.Accounts.FirstOrDefault( a => a.AccountID == accountId );
			return account != null && ShareResolver.GetNetworkShare( account ) != null;
		}

		private static readonly HashSet<string> connected = new HashSet<string>( StringComparer.OrdinalIgnoreCase );

		/// <summary>
		/// Opens the share with its stored credentials: a login must be stored, and the share must be
		/// reachable (a \\server\share path: the server answers on the file-sharing port; any
		/// other path: a folder that can be listed). Throws with the reason otherwise; a share
		/// already open is left as it is.
		/// </summary>
		public static void Connect( TorbeRo.Client.Options.NetworkCredentialsSettings share )
		{
			if ( connected.Contains( share.Share ) )
				return;
			if ( string.IsNullOrEmpty( share.Login ) )
				throw new UnauthorizedAccessException( string.Format( "No login is stored for {0}.", share.Share ) );
			string unc = share.Share.Replace( '/', '\\' );
			if ( unc.StartsWith( @"\\" ) )
				NetworkShare.Connect( unc );
			else
				Directory.GetFileSystemEntries( share.Share );
			connected.Add( share.Share );
		}

		/// <summary>
		/// Closes the share, so the next Connect checks it again.
		/// </summary>
		public static void Disconnect( TorbeRo.Client.Options.NetworkCredentialsSettings share )
		{
			connected.Remove( share.Share );
		}
	}
}
