namespace TorbeRo.Backup.Engine.Plan.VM
{
	/// <summary>
	/// A plan that restores backed-up machines as cloud virtual machines.
	/// </summary>
	public class RestoreVirtualMachinesToCloudPlan : RestoreDiskImagePlanBase
	{
	}

	/// <summary>
	/// A plan that restores a backed-up machine as an Amazon EC2 instance.
	/// </summary>
	public class CloudVMRestoreEC2Plan : RestoreDiskImagePlanBase
	{
	}
}
