namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A plan that restores databases into a SQL Server instance.
	/// </summary>
	public class RestoreDatabasePlan : DatabaseRestoreBase
	{
		public string DestinationInstanceName { get; set; }

		public bool WindowsAuthentication { get; set; }

		public string UserName { get; set; }

		[System.Runtime.Serialization.IgnoreDataMember]
		public string Password { get; set; }

		public bool SecureConnection { get; set; }

		/// <summary>
		/// Where the data files of the restored databases go.
		/// </summary>
		public string DataPath { get; set; }

		public string LogPath { get; set; }

		/// <summary>
		/// Which backup files are restored.
		/// </summary>
		public string FileMask { get; set; }

		public bool Overwrite { get; set; }

		/// <summary>
		/// Closes open connections to a database before it is restored.
		/// </summary>
		public bool CloseConnection { get; set; }
	}
}
