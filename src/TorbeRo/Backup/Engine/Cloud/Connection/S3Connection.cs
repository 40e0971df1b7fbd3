using TorbeRo.Base;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// An Amazon S3 account.
	/// </summary>
	public class S3Connection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.AmazonS3; } }

		/// <summary>
		/// The account's storage server, which also knows the EC2 regions the account can reach.
		/// </summary>
		public override IStorageServer GetServer()
		{
			return new ServerRegistry( base.GetServer );
		}
	}

	/// <summary>
	/// An Amazon Glacier account.
	/// </summary>
	public class GlacierConnection : S3CommonConnection
	{
		/// <summary>
		/// The region of the account's vault.
		/// </summary>
		public string Region { get; set; }

		public override CloudType Type { get { return CloudType.Glacier; } }

		/// <summary>
		/// Asks the service which region the vault (Bucket) is in and stores it in Region.
		/// </summary>
		public void ResolveRegion()
		{
			Region = CloudStorage.GetRegion( Bucket );
		}
	}

	/// <summary>
	/// An Amazon Glacier account in the China regions.
	/// </summary>
	public class GlacierChineseConnection : GlacierConnection
	{
		public override CloudType Type { get { return CloudType.GlacierChinese; } }
	}
}
