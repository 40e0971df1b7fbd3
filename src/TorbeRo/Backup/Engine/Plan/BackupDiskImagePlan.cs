using System;
using System.Collections.Generic;
using TorbeRo.Backup.DiskImage.data;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A plan that backs up whole disks or volumes as images.
	/// </summary>
	public class BackupDiskImagePlan : BaseBackupPlan
	{
		/// <summary>
		/// The VSSProviderID that stands for reading volumes directly instead of through a shadow copy.
		/// </summary>
		public static readonly Guid GUID_DirectAccessVSS = new Guid( "5d2e3f0a-8c41-4b7e-9a36-1f04c2d8e7b5" );

		public BackupDiskImagePlan()
		{
			DiskInfo = new DiskInfo();
		}

		/// <summary>
		/// The disks of the machine as they were when the plan was made, with the volumes to back up
		/// enabled.
		/// </summary>
		public DiskInfo DiskInfo { get; set; }

		public int BlockSize { get; set; }

		/// <summary>
		/// How many blocks are read ahead.
		/// </summary>
		public int PrefetchBlockCount { get; set; }

		public bool IgnoreBadSectors { get; set; }

		public bool DisableVSS { get; set; }
	}
}
