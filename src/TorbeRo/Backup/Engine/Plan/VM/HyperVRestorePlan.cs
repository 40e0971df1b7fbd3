using System.Collections.Generic;

namespace TorbeRo.Backup.Engine.Plan.VM
{
	/// <summary>
	/// A plan that restores Hyper-V virtual machines.
	/// </summary>
	public class HyperVRestorePlan : BaseRestorePlan
	{
		public HyperVRestorePlan()
		{
			VirtualMachines = new List<RestoreVirtualMachineItem>();
		}

		/// <summary>
		/// The host the machines were backed up from.
		/// </summary>
		public string EntityName { get; set; }

		public string FullVmName { get; set; }

		/// <summary>
		/// The folder the machines are restored to.
		/// </summary>
		public string Destination { get; set; }

		/// <summary>
		/// The folder the virtual disks are restored to.
		/// </summary>
		public string VhdxDestination { get; set; }

		public bool OverwriteExisting { get; set; }

		public List<RestoreVirtualMachineItem> VirtualMachines { get; set; }

		public string GetEntityName() { return EntityName; }

		public string GetFullVmName() { return FullVmName; }

		public string GetDestination() { return Destination; }

		public string GetVhdxDestination() { return VhdxDestination; }

		public bool GetOverwriteExisting() { return OverwriteExisting; }

		public List<RestoreVirtualMachineItem> GetVirtualMachines() { return VirtualMachines; }
	}

	/// <summary>
	/// One machine to restore, and the name it gets.
	/// </summary>
	public class RestoreVirtualMachineItem
	{
		public string HostName { get; set; }

		public string NewVMName { get; set; }
	}
}
