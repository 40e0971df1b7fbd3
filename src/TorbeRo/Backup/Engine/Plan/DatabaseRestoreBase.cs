using System.Collections.Generic;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A plan that restores SQL Server databases.
	/// </summary>
	public abstract class DatabaseRestoreBase : BaseRestorePlan
	{
		protected DatabaseRestoreBase()
		{
			DatabaseRestores = new List<RestoreDatabase>();
		}

		public List<RestoreDatabase> DatabaseRestores { get; set; }

		public List<RestoreDatabase> GetDatabaseRestores() { return DatabaseRestores; }
	}

	/// <summary>
	/// One database to restore, and the name it gets.
	/// </summary>
	public class RestoreDatabase
	{
		public string InstanceName { get; set; }

		public string DatabaseName { get; set; }

		public string NewDatabaseName { get; set; }
	}
}
