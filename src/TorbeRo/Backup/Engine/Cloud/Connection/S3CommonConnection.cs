using TorbeRo.Base;
using TorbeRo.Client.Options;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// An account of a storage service that speaks the S3 protocol: an access key, a secret key and
	/// the service's endpoint.
	/// </summary>
	public abstract class S3CommonConnection : BaseConnection
	{
		public string Key { get; set; }

		public string SecretKey { get; set; }

		/// <summary>
		/// The service's endpoint (host name or URL).
		/// </summary>
		public string ServicePoint { get; set; }

		public override void LoadEncryptedProperties()
		{
			SecretKey = Settings.Decrypt( SecretKey );
		}
	}

	/// <summary>
	/// An account of a MinIO server.
	/// </summary>
	public class MinioConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.Minio; } }
	}

	/// <summary>
	/// An account of Scality storage.
	/// </summary>
	public class ScalityConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.Scality; } }
	}

	/// <summary>
	/// An account of any S3-compatible storage, reached at the given service point.
	/// </summary>
	public class S3CompatibleConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.S3Compatible; } }
	}

	/// <summary>
	/// An account of IDC Frontier storage.
	/// </summary>
	public class IDCFrontierConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.IDCFrontier; } }
	}

	/// <summary>
	/// An account of Dunkel storage.
	/// </summary>
	public class DunkelConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.Dunkel; } }
	}

	/// <summary>
	/// An account of Wasabi storage.
	/// </summary>
	public class WasabiConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.Wasabi; } }
	}

	/// <summary>
	/// An account of Tiscali storage.
	/// </summary>
	public class TiscaliConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.Tiscali; } }
	}

	/// <summary>
	/// An account of Host Europe storage.
	/// </summary>
	public class HostEuropeConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.HostEurope; } }
	}

	/// <summary>
	/// An account of DreamObjects storage.
	/// </summary>
	public class DreamObjectsConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.DreamObjects; } }
	}

	/// <summary>
	/// An account of Seeweb storage.
	/// </summary>
	public class SeewebConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.Seeweb; } }
	}

	/// <summary>
	/// An account of Connectria storage.
	/// </summary>
	public class ConnectriaConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.Connectria; } }
	}

	/// <summary>
	/// An account of a Walrus (Eucalyptus) server; it has no default service point.
	/// </summary>
	public class WalrusConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.Walrus; } }
	}

	/// <summary>
	/// An account of GreenQloud storage.
	/// </summary>
	public class GreenQloudConnection : S3CommonConnection
	{
		public override CloudType Type { get { return CloudType.GreenQloud; } }
	}
}
