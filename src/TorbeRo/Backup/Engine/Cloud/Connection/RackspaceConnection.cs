using TorbeRo.Base;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// A Rackspace Cloud Files account (OpenStack); its identity endpoint follows from the account
	/// type.
	/// </summary>
	public class RackspaceConnection : OpenStackConnection
	{
		public AccountType AccountType { get; set; }

		public override CloudType Type { get { return CloudType.Rackspace; } }

		/// <summary>
		/// Sets AuthEndpoint to the identity service of the account type's region.
		/// </summary>
		public void SetCurrentEndpoint()
		{
			AuthEndpoint = AccountType == AccountType.CloudFilesUK
				? "https://lon.identity.api.rackspacecloud.com/v2.0/"
				: "https://identity.api.rackspacecloud.com/v2.0/";
		}
	}

	/// <summary>
	/// The kinds of Rackspace account: the US and the UK service.
	/// </summary>
	public enum AccountType
	{
		CloudFiles,
		CloudFilesUK
	}
}
