using System.Collections.Generic;

namespace TorbeRo.Backup.Engine.Plan.VM
{
	/// <summary>
	/// A plan that backs up the virtual machines of one host.
	/// </summary>
	public abstract class BackupVirtualMachinesPlan : BaseBackupPlan
	{
		protected BackupVirtualMachinesPlan()
		{
			VirtualMachines = new List<string>();
		}

		public string Host { get; set; }

		public int Port { get; set; }

		public VMBackupTypes VMBackupType { get; set; }

		/// <summary>
		/// The machines backed up when VMBackupType is SelectedVMS.
		/// </summary>
		public List<string> VirtualMachines { get; set; }
	}

	public enum VMBackupTypes
	{
		SelectedVMS,
		AllVMs,
		AllPoweredOnVMs
	}

	/// <summary>
	/// A backup plan for the virtual machines of a VMware ESXi host.
	/// </summary>
	public class BackupVirtualMachinesESXiPlan : BackupVirtualMachinesPlan
	{
	}

	/// <summary>
	/// A backup plan for the virtual machines of a Hyper-V host.
	/// </summary>
	public class BackupVirtualMachinesHyperVPlan : BackupVirtualMachinesPlan
	{
	}
}
