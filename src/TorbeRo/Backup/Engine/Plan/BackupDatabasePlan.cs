using System.Collections.Generic;
using TorbeRo.Base.Schedule;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A backup plan for the databases of one SQL Server instance.
	/// </summary>
	public class BackupDatabasePlan : BaseBackupPlan
	{
		public BackupDatabasePlan()
		{
			Databases = new List<string>();
			ScheduleDiff = new ScheduleSettings();
			ScheduleTLog = new ScheduleSettings();
		}

		public string InstanceName { get; set; }

		public bool WindowsAuthentication { get; set; }

		public string UserName { get; set; }

		[System.Runtime.Serialization.IgnoreDataMember]
		public string Password { get; set; }

		public bool SecureConnection { get; set; }

		public DatabaseSelectionType DatabaseSelectionType { get; set; }

		/// <summary>
		/// The databases backed up when DatabaseSelectionType is UserSelected.
		/// </summary>
		public List<string> Databases { get; set; }

		public bool CopyOnly { get; set; }

		public bool Verify { get; set; }

		/// <summary>
		/// When differential backups run.
		/// </summary>
		public ScheduleSettings ScheduleDiff { get; set; }

		/// <summary>
		/// When transaction log backups run.
		/// </summary>
		public ScheduleSettings ScheduleTLog { get; set; }
	}

	public enum DatabaseSelectionType
	{
		AllDatabases,
		UserSelected,
		SelectDatabases = UserSelected
	}
}
