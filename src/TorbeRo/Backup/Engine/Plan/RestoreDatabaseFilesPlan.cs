namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A plan that restores the backup files of databases into a folder.
	/// </summary>
	public class RestoreDatabaseFilesPlan : DatabaseRestoreBase
	{
		public string Destination { get; set; }

		public bool CreateFolderForEachDatabase { get; set; }

		public string FileNameTemplate { get; set; }
	}
}
