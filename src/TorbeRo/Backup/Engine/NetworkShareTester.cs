using System;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Tries the stored credentials of a network share.
	/// </summary>
	public static class NetworkShareTester
	{
		/// <summary>
		/// Connects to the share with the login and password; returns the error text, or null or
		/// empty when the share could be reached. keepConnected leaves the connection open (see
		/// NetworkCredentialsSettings.Disconnect); settingsFile, the settings file in use, is not
		/// needed here, as the test runs in this process.
		/// </summary>
		public static string TryConnect( string share, string login, string password, bool keepConnected, string settingsFile )
		{
			var settings = new TorbeRo.Client.Options.NetworkCredentialsSettings { Share = share, Login = login, Password = password };
			try
			{
				NetworkShareHelper.Connect( settings );
			}
			catch ( Exception e )
			{
				return e.Message;
			}
			if ( !keepConnected )
				NetworkShareHelper.Disconnect( settings );
			return null;
		}
	}
}
