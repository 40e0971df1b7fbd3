using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using TorbeRo.Backup.DiskImage.data;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A plan that restores a disk image backup.
	/// </summary>
	public class RestoreDiskImagePlan : RestoreDiskImagePlanBase
	{
		public RestoreDiskImagePlan()
		{
			DiskInfo = new DiskInfo();
			RestoreDiskConfiguration = new List<RestoreDiskConfigurationItem>();
		}

		public DiskImageRestoreTypeEnum DiskImageRestoreType { get; set; }

		/// <summary>
		/// The format of the image file written by a restore to an image file.
		/// </summary>
		public string DiskImageFileFormat { get; set; }

		/// <summary>
		/// The disks of the backed-up machine.
		/// </summary>
		public DiskInfo DiskInfo { get; set; }

		/// <summary>
		/// Which source disk or volumes go where.
		/// </summary>
		public List<RestoreDiskConfigurationItem> RestoreDiskConfiguration { get; set; }

		/// <summary>
		/// Only the chosen volumes are restored, not whole disks.
		/// </summary>
		public bool SpecificPartitions { get; set; }

		public string Destination { get; set; }
	}

	public enum DiskImageRestoreTypeEnum
	{
		Disk,
		TordaFenDiskImage,
		EC2,
		AzureCreateNewVM,
		AzureApplyToExistingDisk,
		AzurePageBlob,
		GCE
	}

	/// <summary>
	/// One source disk of a disk image restore and the disk it goes to. The disk and volume objects
	/// are found by Activate and ActivateDestination.
	/// </summary>
	public class RestoreDiskConfigurationItem
	{
		public RestoreDiskConfigurationItem()
		{
			RestoreVolumes = new List<RestoreVolumeItem>();
		}

		public Guid SourceDiskId { get; set; }

		public Guid DestinationDiskId { get; set; }

		public List<RestoreVolumeItem> RestoreVolumes { get; set; }

		[XmlIgnore]
		public DiskInfoCommunication SourceDisk { get; private set; }

		[XmlIgnore]
		public DiskInfoCommunication DestinationDisk { get; private set; }

		/// <summary>
		/// Finds the source disk and volumes among the disks of the backup.
		/// </summary>
		public void Activate( IEnumerable<DiskInfoCommunication> disks )
		{
			SourceDisk = disks.FirstOrDefault( disk => disk.DiskId == SourceDiskId );
			foreach ( RestoreVolumeItem volume in RestoreVolumes )
			{
				volume.SourceDisk = disks.FirstOrDefault( disk => disk.DiskId == volume.DiskId );
				volume.SourceVolume = FindVolume( volume.SourceDisk, volume.SourceVolumeIdentity );
			}
		}

		/// <summary>
		/// Finds the destination disk and volumes among the disks of this machine.
		/// </summary>
		public void ActivateDestination( IEnumerable<DiskInfoCommunication> disks )
		{
			DestinationDisk = disks.FirstOrDefault( disk => disk.DiskId == DestinationDiskId );
			foreach ( RestoreVolumeItem volume in RestoreVolumes )
				volume.DestinationVolume = FindVolume( DestinationDisk, volume.DestinationVolumeIdentity );
		}

		private static VolumeInfoCommunication FindVolume( DiskInfoCommunication disk, string identity )
		{
			return disk == null ? null : disk.Volumes.FirstOrDefault( volume => volume.Identity.ToString() == identity );
		}
	}

	/// <summary>
	/// One volume of a disk image restore and the volume it goes to.
	/// </summary>
	public class RestoreVolumeItem
	{
		/// <summary>
		/// The source disk of the volume.
		/// </summary>
		public Guid DiskId { get; set; }

		public string SourceVolumeIdentity { get; set; }

		public string DestinationVolumeIdentity { get; set; }

		[XmlIgnore]
		public DiskInfoCommunication SourceDisk { get; internal set; }

		[XmlIgnore]
		public VolumeInfoCommunication SourceVolume { get; internal set; }

		[XmlIgnore]
		public VolumeInfoCommunication DestinationVolume { get; internal set; }
	}
}
