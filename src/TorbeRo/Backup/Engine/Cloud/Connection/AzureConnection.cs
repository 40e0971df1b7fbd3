using TorbeRo.Base;
using TorbeRo.Client.Options;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// A Microsoft Azure blob storage account.
	/// </summary>
	public class AzureConnection : BaseConnection
	{
		public string AccountName { get; set; }

		public string SharedKey { get; set; }

		public override CloudType Type { get { return CloudType.Azure; } }

		/// <summary>
		/// SharedKey is overwritten with its decrypted value, so this must run only once per load.
		/// </summary>
		public override void LoadEncryptedProperties()
		{
			SharedKey = Settings.Decrypt( SharedKey );
		}

		public override object CreateCloudInstance()
		{
			return new TorbeRo.AzureClient.AzureVM.JsonSyntax.AzureConnectionInstance();
		}
	}
}
