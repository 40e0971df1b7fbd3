// Stand-in for the machine's disk service: lists the physical disks and volumes of this machine,
// which are the disk-image files of DiskCatalog's folder. Like the operating system it gives drive
// letters, from C:, to the volumes with a file system it knows, in disk and partition order, except
// EFI system and MBR recovery (0x27) partitions; the system volume is the one at C:.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// Lists this machine's disks with their volumes.
	/// </summary>
	public class DiskInfoProvider
	{
		private const string Fixed = "Fixed";

		/// <summary>
		/// The disks of this machine, or only the one with the given id.
		/// </summary>
		public IEnumerable<DiskInfoCommunication> GetDisks(Guid? diskId)
		{
			var disks = new List<DiskInfoCommunication>();
			char letter = 'C';
			foreach (DiskImageInfo image in DiskCatalog.ReadDiskLayouts())
			{
				var source = (DiskSource)image.Source;
				var disk = new DiskInfoCommunication
				{
					DiskId = image.GetDiskId(),
					DiskNumber = (uint)disks.Count,
					Model = Path.GetFileName(source.GetFilePath()),
					DriveType = Fixed,
					Capacity = source.Capacity,
					Geometry = source.Geometry.ToString(),
					PartitionTableType = image.GetPartitionTableType()
				};
				foreach (VolumeInfo volume in image.GetVolumes())
				{
					bool lettered = volume.Supported && volume.FileSystemType != FileSystemType.Unknown && letter <= 'Z'
						&& volume.BiosType != 0x27 && !(image.GetPartitionTableType() == PartitionTableType.Gpt && volume.IsBoot);
					string[] mountPoints = lettered ? new[] { letter++ + ":\\" } : new string[0];
					disk.Volumes.Add(new VolumeInfoCommunication
					{
						Identity = volume.Identity,
						WindowsVolumeIdentity = volume.Identity,
						Label = volume.Label,
						MountPoints = mountPoints,
						TypeAsString = volume.TypeAsString,
						DriveType = Fixed,
						FileSystemType = volume.FileSystemType,
						Length = volume.Extent.Sum(extent => extent.Length),
						UsedSpace = volume.UsedSpace,
						Dynamic = volume.Dynamic,
						Supported = volume.Supported,
						IsBoot = volume.IsBoot,
						RequiredBySystem = volume.IsBoot || mountPoints.Contains("C:\\"),
						BiosType = volume.BiosType,
						BiosIsActive = volume.BiosIsActive,
						GuidAttributes = volume.GuidAttributes,
						GuidName = volume.GuidName,
						Extent = volume.Extent.Select(extent => new ExtentCommunication { DiskNumber = extent.DiskNumber, StartOffset = extent.StartOffset, Length = extent.Length }).ToList()
					});
				}
				source.Dispose();
				disks.Add(disk);
			}
			return disks.Where(disk => diskId == null || disk.DiskId == diskId.Value).ToList();
		}
	}

	/// <summary>
	/// Shared access to the machine's disk list.
	/// </summary>
	public class SharedDiskInfoProvider
	{
		private static readonly SharedDiskInfoProvider Instance = new SharedDiskInfoProvider();

		/// <summary>
		/// The shared instance.
		/// </summary>
		public static SharedDiskInfoProvider GetInstance()
		{
			return Instance;
		}

		/// <summary>
		/// All disks of this machine.
		/// </summary>
		public List<DiskInfoCommunication> GetAllDisks()
		{
			return new DiskInfoProvider().GetDisks(null).ToList();
		}
	}
}
