using System.Collections.Generic;

namespace TorbeRo.Backup.Engine.Plan.Exchange
{
	/// <summary>
	/// A backup plan for the databases of an Exchange server.
	/// </summary>
	public class BackupExchangePlan : BaseBackupPlan
	{
		public BackupExchangePlan()
		{
			Databases = new List<Database>();
		}

		public string ExchangeVersion { get; set; }

		public List<Database> Databases { get; set; }
	}

	/// <summary>
	/// One Exchange database and where its files are.
	/// </summary>
	public class Database
	{
		public string Name { get; set; }

		/// <summary>
		/// The kind of database, e.g. mailbox or public folder.
		/// </summary>
		public string DatabaseType { get; set; }

		public string DataFilePath { get; set; }

		public string LogFolderPath { get; set; }
	}
}
