namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A plan that checks the backups in a storage against the backup history.
	/// </summary>
	public class ConsistencyCheckPlan : BasePlan
	{
	}
}
