using TorbeRo.Base;
using TorbeRo.Client.Options;
using TorbeRo.GoogleClient.Data;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// A Google Cloud Storage account: either an access and secret key, or a service account with
	/// its private key.
	/// </summary>
	public class GoogleConnection : BaseConnection
	{
		public GoogleAuthType AuthType { get; set; }

		public GoogleOAuth20AppType OAuth20AppType { get; set; }

		public string AccessKey { get; set; }

		public string SecretKey { get; set; }

		public string ProjectID { get; set; }

		public string ServiceAccountEMail { get; set; }

		/// <summary>
		/// The service account's private key.
		/// </summary>
		public byte[] Key { get; set; }

		public override CloudType Type { get { return CloudType.Google; } }

		public override void LoadEncryptedProperties()
		{
			SecretKey = Settings.Decrypt( SecretKey );
		}
	}
}
