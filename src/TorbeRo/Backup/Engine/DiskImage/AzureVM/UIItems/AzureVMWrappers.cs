using TorbeRo.AzureClient.AzureVM.JsonSyntax;

namespace TorbeRo.Backup.Engine.DiskImage.AzureVM.UIItems
{
	/// <summary>
	/// Shows an Azure storage account by its name.
	/// </summary>
	public class AzureVMStorageWrapper
	{
		private readonly AzureVMStorage storage;

		public AzureVMStorageWrapper( AzureVMStorage storage )
		{
			this.storage = storage;
		}

		public override string ToString()
		{
			return storage.Name;
		}
	}

	/// <summary>
	/// Shows an Azure virtual network by its name.
	/// </summary>
	public class AzureVMVirtualNetworkWrapper
	{
		private readonly AzureVMVirtualNetwork network;

		public AzureVMVirtualNetworkWrapper( AzureVMVirtualNetwork network )
		{
			this.network = network;
		}

		public override string ToString()
		{
			return network.Name;
		}
	}

	/// <summary>
	/// Shows an Azure subnet by its name.
	/// </summary>
	public class AzureVMSubnetWrapper
	{
		private readonly AzureVMSubNet subnet;

		public AzureVMSubnetWrapper( AzureVMSubNet subnet )
		{
			this.subnet = subnet;
		}

		public override string ToString()
		{
			return subnet.Name;
		}
	}

	/// <summary>
	/// Shows an Azure virtual machine size by its name.
	/// </summary>
	public class VMSizeWrapper
	{
		private readonly AzureVMSize size;

		public VMSizeWrapper( AzureVMSize size )
		{
			this.size = size;
		}

		public override string ToString()
		{
			return size.Name;
		}
	}
}
