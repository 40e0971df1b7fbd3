using TorbeRo.Base;
using TorbeRo.Client.Options;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// An account of OpenStack Swift storage: a user, an API key and the identity service's
	/// endpoint.
	/// </summary>
	public class OpenStackConnection : BaseConnection
	{
		public string UserName { get; set; }

		public string ApiKey { get; set; }

		/// <summary>
		/// The identity service's URL.
		/// </summary>
		public string AuthEndpoint { get; set; }

		public OpenStackAuthType AuthType { get; set; }

		/// <summary>
		/// Whether Domain holds the domain's ID or its name (identity version 3).
		/// </summary>
		public OpenStackSettings.KeyTypes DomainType { get; set; }

		public string Domain { get; set; }

		/// <summary>
		/// The tenant (identity version 2).
		/// </summary>
		public string Tenant { get; set; }

		public override CloudType Type { get { return CloudType.OpenStack; } }

		public override void LoadEncryptedProperties()
		{
			ApiKey = Settings.Decrypt( ApiKey );
		}
	}

	/// <summary>
	/// The identity service versions an OpenStack account can log in with.
	/// </summary>
	public enum OpenStackAuthType
	{
		AuthV2,
		AuthV3
	}

	/// <summary>
	/// Settings shared by the OpenStack accounts.
	/// </summary>
	public static class OpenStackSettings
	{
		/// <summary>
		/// How a domain or project is named: by its ID or by its name.
		/// </summary>
		public enum KeyTypes
		{
			ID,
			Name
		}
	}

	/// <summary>
	/// An account of Clodo storage (OpenStack).
	/// </summary>
	public class ClodoConnection : OpenStackConnection
	{
		public override CloudType Type { get { return CloudType.Clodo; } }
	}

	/// <summary>
	/// An account of HP Cloud storage (OpenStack).
	/// </summary>
	public class HPCloudConnection : OpenStackConnection
	{
		public override CloudType Type { get { return CloudType.HPCloud; } }
	}

	/// <summary>
	/// An account of HP Helion storage (OpenStack).
	/// </summary>
	public class HPHelionConnection : OpenStackConnection
	{
		public override CloudType Type { get { return CloudType.HPHelion; } }
	}
}
