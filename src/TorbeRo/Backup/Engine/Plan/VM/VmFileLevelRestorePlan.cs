namespace TorbeRo.Backup.Engine.Plan.VM
{
	/// <summary>
	/// A plan that restores files from inside a backed-up virtual machine.
	/// </summary>
	public class VmFileLevelRestorePlan : BaseRestorePlan
	{
		public VmFileLevelRestorePlan()
		{
			Items = new PlanItems();
		}

		public string HostName { get; set; }

		public string VmName { get; set; }

		public string SnaphotName { get; set; }

		public PlanItems Items { get; set; }

		public string Destination { get; set; }

		public bool OverwriteExisting { get; set; }

		public bool OnlyNewFiles { get; set; }
	}
}
