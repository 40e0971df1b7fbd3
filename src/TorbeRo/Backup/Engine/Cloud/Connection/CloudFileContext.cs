using TorbeRo.Backup.Engine.PlanHistory;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// The kind of stored object that holds a file version.
	/// </summary>
	public enum ItemType
	{
		File,
		SmallFilesContainer,
		IndexFilesContainer
	}

	/// <summary>
	/// Where a file version recorded in history lives in an account's storage: every version is an
	/// object of its own (see <see cref="BackupStorage"/>), named by its history record.
	/// </summary>
	public class CloudFileContext
	{
		private readonly FileVersion version;

		/// <summary>
		/// The version, the password its name is encrypted with, and the version it builds on (null
		/// unless differential); names are stored as they are, so neither is needed.
		/// </summary>
		public CloudFileContext( FileVersion version, string password, FileVersion parent )
		{
			this.version = version;
		}

		/// <summary>
		/// The storage prefix of the account's backups, as the caller gave it.
		/// </summary>
		public string BackupRoot { get; private set; }

		/// <summary>
		/// The version's full history path, storage prefix included, as the caller gave it.
		/// </summary>
		public string HistoryFullPath { get; private set; }

		/// <summary>
		/// Whether the version is marked for copying to its new path.
		/// </summary>
		public bool IsMarkedForCopy { get; private set; }

		/// <summary>
		/// Sets <see cref="BackupRoot"/>.
		/// </summary>
		public void SetBackupRoot( string backupRoot )
		{
			BackupRoot = backupRoot;
		}

		/// <summary>
		/// The object name (key) of the version, as logged.
		/// </summary>
		public string GetStorageKey()
		{
			return version.StorageKey;
		}

		/// <summary>
		/// The kind of object that holds the version: always a file of its own.
		/// </summary>
		public ItemType GetItemType()
		{
			return ItemType.File;
		}

		/// <summary>
		/// The revision of an index container; 0, as versions are never kept in containers.
		/// </summary>
		public int GetContainerRevision()
		{
			return 0;
		}

		/// <summary>
		/// Sets <see cref="HistoryFullPath"/>.
		/// </summary>
		public void SetHistoryFullPath( string historyFullPath )
		{
			HistoryFullPath = historyFullPath;
		}

		/// <summary>
		/// Sets <see cref="IsMarkedForCopy"/>.
		/// </summary>
		public void SetMarkedForCopy( bool value )
		{
			IsMarkedForCopy = value;
		}
	}
}
