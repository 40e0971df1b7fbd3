using System;
using System.Collections.Generic;
using TorbeRo.Backup.DiskImage.data;
using TorbeRo.Backup.Engine.DiskImage;

namespace TorbeRo.Backup.Engine.BackupBrowser.DiskImage
{
	/// <summary>
	/// One disk-image backup found in storage.
	/// </summary>
	public class DiskImageBackup
	{
		private readonly DiskImageBackupData data = new DiskImageBackupData();

		/// <summary>
		/// The disks the backup holds.
		/// </summary>
		public DiskInfo DiskInfo { get; set; } = new DiskInfo();

		/// <summary>
		/// Whether this is a full backup rather than an incremental one.
		/// </summary>
		public bool IsFull { get; set; }

		public DateTime ModifyDateUTC { get; set; }

		/// <summary>
		/// The files that make up the backup in storage.
		/// </summary>
		public DiskImageBackupData Data()
		{
			return data;
		}

		/// <summary>
		/// The stored items to delete to remove this backup.
		/// </summary>
		public List<BackupItem> StartDelete()
		{
			throw new NotImplementedException();
		}
	}
}
