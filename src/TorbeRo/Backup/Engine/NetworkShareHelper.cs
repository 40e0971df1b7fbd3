using System;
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

		/// <summary>
		/// Opens the share with its stored credentials.
		/// </summary>
		public static void Connect( TorbeRo.Client.Options.NetworkCredentialsSettings share )
		{
			throw new NotImplementedException();
		}

		public static void Disconnect( TorbeRo.Client.Options.NetworkCredentialsSettings share )
		{
			throw new NotImplementedException();
		}
	}
}
