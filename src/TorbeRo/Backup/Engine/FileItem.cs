using System.Collections.Generic;
using System.Linq;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// A file in an account's storage, with its stored versions.
	/// </summary>
	public class FileItem : DeletableItem
	{
		private readonly List<BackupVersion> versions;

		public FileItem( BackupTarget target, string path, List<BackupVersion> versions ) : base( target, path, 0 )
		{
			this.versions = versions;
		}

		public List<BackupVersion> GetVersions() { return versions; }

		/// <summary>
		/// Same as <see cref="GetVersions"/>.
		/// </summary>
		public List<BackupVersion> GetBackupSources() { return versions; }

		/// <summary>
		/// The version modified last, or null when the file has none.
		/// </summary>
		public BackupVersion GetLatestVersion()
		{
			return versions.OrderByDescending( version => version.ModifyDateUTC ).FirstOrDefault();
		}

		/// <summary>
		/// The stored size of the latest version.
		/// </summary>
		public override long GetSize()
		{
			BackupVersion latest = GetLatestVersion();
			return latest == null ? 0 : latest.CompressedSize;
		}
	}
}
