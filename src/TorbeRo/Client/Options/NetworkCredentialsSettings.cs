namespace TorbeRo.Client.Options
{
	/// <summary>
	/// The login and password the program uses for one network share.
	/// </summary>
	public class NetworkCredentialsSettings
	{
		/// <summary>
		/// The share, as \\server\share.
		/// </summary>
		public string Share { get; set; }

		public string Login { get; set; }

		public string Password { get; set; }

		/// <summary>
		/// Drops this machine's connection to the share.
		/// </summary>
		public void Disconnect()
		{
			TorbeRo.Backup.Engine.NetworkShareHelper.Disconnect( this );
		}
	}
}
