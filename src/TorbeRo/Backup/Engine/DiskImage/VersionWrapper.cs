using TorbeRo.Backup.Engine.PlanHistory;

namespace TorbeRo.Backup.Engine.DiskImage
{
	/// <summary>
	/// A block-level version of a disk-image file together with its history record.
	/// </summary>
	public class VersionWrapper : BackupVersion
	{
		private readonly FileVersion record;

		public VersionWrapper(BackupTarget target, string path, FileVersion record) : base(target, path)
		{
			this.record = record;
		}

		/// <summary>
		/// The history record of this version; its DBId keys the version's stored data.
		/// </summary>
		public FileVersion GetHistoryRecord()
		{
			return record;
		}
	}
}
