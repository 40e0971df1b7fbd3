using System;
using System.Collections.Generic;
using System.Linq;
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
		/// The plan that made the backup.
		/// </summary>
		public Guid PlanId { get; set; }

		/// <summary>
		/// The stored versions that make up the backup, its manifest first.
		/// </summary>
		public List<BackupItem> Items { get; } = new List<BackupItem>();

		/// <summary>
		/// The incremental backups that build on this one.
		/// </summary>
		public List<DiskImageBackup> Dependents { get; } = new List<DiskImageBackup>();

		/// <summary>
		/// The files that make up the backup in storage.
		/// </summary>
		public DiskImageBackupData Data()
		{
			return data;
		}

		/// <summary>
		/// The stored items to delete to remove this backup: its own and those of the backups that
		/// build on it.
		/// </summary>
		public List<BackupItem> StartDelete()
		{
			return Items.Concat( Dependents.SelectMany( dependent => dependent.Items ) ).ToList();
		}
	}
}
