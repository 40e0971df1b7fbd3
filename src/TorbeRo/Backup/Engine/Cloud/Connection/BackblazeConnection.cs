using TorbeRo.Base;
using TorbeRo.Client.Options;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// A Backblaze B2 account; the bucket is addressed by its ID.
	/// </summary>
	public class BackblazeConnection : BaseConnection
	{
		public string BackblazeAccountId { get; set; }

		public string ApplicationKey { get; set; }

		public string BucketID { get; set; }

		public override CloudType Type { get { return CloudType.Backblaze; } }

		public override void LoadEncryptedProperties()
		{
			ApplicationKey = Settings.Decrypt( ApplicationKey );
		}

		/// <summary>
		/// Asks the service for the ID of the named bucket; fails when there is no such bucket.
		/// </summary>
		public string GetBucketID( string bucketName )
		{
			return CloudStorage.GetBucketId( bucketName );
		}

		/// <summary>
		/// Keeps the name of the bucket with BucketID, as the service gives it, in Bucket for later
		/// sessions.
		/// </summary>
		public void CacheBucket()
		{
			Bucket = CloudStorage.GetBucketName( BucketID );
		}
	}
}
