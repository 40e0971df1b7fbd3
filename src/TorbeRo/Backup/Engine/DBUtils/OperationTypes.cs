namespace TorbeRo.Backup.Engine.DBUtils
{
	/// <summary>
	/// The kind of run a history record belongs to.
	/// </summary>
	public enum OperationTypes
	{
		Backup,
		Restore
	}
}
