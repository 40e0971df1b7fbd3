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
		/// NetworkCredentialsSettings.Disconnect); settingsFile is the settings file in use.
		/// </summary>
		public static string TryConnect( string share, string login, string password, bool keepConnected, string settingsFile )
		{
			throw new NotImplementedException();
		}
	}
}
