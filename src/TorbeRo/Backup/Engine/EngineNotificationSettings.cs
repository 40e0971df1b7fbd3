using System.IO;
using TorbeRo.Base.StreamImpl;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Where notifications go and the mail server they are sent through.
	/// </summary>
	public class EngineNotificationSettings
	{
		public EngineNotificationSettings()
		{
			Port = 25;
		}

		/// <summary>
		/// The address notifications are sent to.
		/// </summary>
		public string Email { get; set; }

		/// <summary>
		/// The name notifications address the user by.
		/// </summary>
		public string UserName { get; set; }

		/// <summary>
		/// Send through the mail server below rather than the product's own mail service.
		/// </summary>
		public bool UseSMTPServer { get; set; }

		public string Server { get; set; }

		public int Port { get; set; }

		/// <summary>
		/// The sender address; empty sends from the recipient's address.
		/// </summary>
		public string EmailFrom { get; set; }

		public bool UseSSL { get; set; }

		public bool SMTPRequiresAuthentication { get; set; }

		public string SMTPUser { get; set; }

		public string SMTPPassword { get; set; }

		/// <summary>
		/// The folder mail is delivered into (this machine has no mail delivery); empty means the
		/// data folder's Mail folder.
		/// </summary>
		public string PickupFolder { get; set; }
	}

	/// <summary>
	/// The limit on the upload speed.
	/// </summary>
	public class BandwidthSettings
	{
		public bool BandwidthLimitEnabled { get; set; }

		/// <summary>
		/// The limit in kilobytes per second.
		/// </summary>
		public int BandwidthLimit { get; set; }

		/// <summary>
		/// The stream, read no faster than the limit when it is on: what uploads send and limited
		/// restores receive.
		/// </summary>
		public Stream Limit( Stream stream )
		{
			return BandwidthLimitEnabled && BandwidthLimit > 0 ? new ThrottledStream( stream, BandwidthLimit * 1024L ) : stream;
		}
	}
}
