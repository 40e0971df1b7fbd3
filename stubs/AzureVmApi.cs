// Stand-in for the Azure Resource Manager API that virtual machines are restored to Azure with:
// its client and the JSON shapes of its answers. No account is signed in to it, so a session has
// no tenant or subscription, and the service answers no list call.
using System;
using System.Collections.Generic;

namespace TorbeRo.AzureClient.AzureVM.JsonSyntax
{
	/// <summary>
	/// An Azure account's client session, as an account's CreateCloudInstance makes it.
	/// </summary>
	public class AzureConnectionInstance
	{
		/// <summary>
		/// The tenant and subscription the session is signed in to; null, as no account is.
		/// </summary>
		public AzureVMSettings GetSettings()
		{
			return null;
		}
	}

	/// <summary>
	/// The tenant and subscription an Azure account works in.
	/// </summary>
	public class AzureVMSettings
	{
		public string TenantId { get; set; }

		public string SubscriptionId { get; set; }
	}

	/// <summary>
	/// Lists the resources of the account's subscription.
	/// </summary>
	public class AzureVmClient
	{
		private const string NotReachable = "The Azure Resource Manager API cannot be reached from here.";

		public AzureVmClient( AzureConnectionInstance connection )
		{
		}

		public AzureVMList<AzureVMListTenantItem> ListTenants( string nextLink )
		{
			throw new InvalidOperationException( NotReachable );
		}

		public AzureVMList<AzureVMListSubscriptionItem> ListSubscriptions( string nextLink )
		{
			throw new InvalidOperationException( NotReachable );
		}

		public AzureVMList<AzureVMStorage> ListStorage( string resourceGroup, string nextLink )
		{
			throw new InvalidOperationException( NotReachable );
		}

		public AzureVMList<AzureVMVirtualNetwork> ListVirtualNetworks( string resourceGroup, string nextLink )
		{
			throw new InvalidOperationException( NotReachable );
		}

		public AzureVMList<AzureVMSize> ListVMSizes( string location, string nextLink )
		{
			throw new InvalidOperationException( NotReachable );
		}
	}

	/// <summary>
	/// One page of a list answer.
	/// </summary>
	public class AzureVMList<T>
	{
		public List<T> value { get; set; }

		public string nextLink { get; set; }
	}

	public class AzureVMListTenantItem
	{
		public string TenantId { get; set; }
	}

	public class AzureVMListSubscriptionItem
	{
		public string SubscriptionId { get; set; }

		public string DisplayName { get; set; }

		public string State { get; set; }
	}

	public class AzureVMStorage
	{
		public string Name { get; set; }
	}

	public class AzureVMSize
	{
		public string Name { get; set; }
	}

	public class AzureVMSubNet
	{
		public string Name { get; set; }
	}

	public class AzureVMVirtualNetwork
	{
		public string Name { get; set; }

		public AzureVMVirtualNetworkProperties Properties { get; set; }
	}

	public class AzureVMVirtualNetworkProperties
	{
		public List<AzureVMSubNet> Subnets { get; set; }
	}
}
