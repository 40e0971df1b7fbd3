// Stand-in for the operating system's list of volumes (volume names, devices, extents and mount
// points) on this machine: the volumes DiskInfoProvider finds on the disk-image files, numbered as
// devices in that order.
using System.Collections.Generic;
using System.Linq;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// The volumes of this machine as the operating system lists them.
	/// </summary>
	public static class ConfigCatalog
	{
		/// <summary>
		/// Every volume of this machine.
		/// </summary>
		public static List<ConfigEntry> GetVolumes()
		{
			var entries = new List<ConfigEntry>();
			foreach (VolumeInfoCommunication volume in new DiskInfoProvider().GetDisks(null).SelectMany(disk => disk.Volumes))
			{
				string fileSystem = volume.FileSystemType == FileSystemType.Unknown ? "RAW" : volume.FileSystemType.ToString().ToUpperInvariant();
				entries.Add(new ConfigEntry("\\\\?\\Volume{" + volume.Identity + "}\\", "\\Device\\HarddiskVolume" + (entries.Count + 1), volume.DriveType, fileSystem,
					volume.Label, volume.Length,
					volume.Extent.Select(extent => new ConfigModels.ConfigRange { DiskNumber = extent.DiskNumber, StartOffset = extent.StartOffset, Length = extent.Length }).ToList(),
					volume.MountPoints.ToList()));
			}
			return entries;
		}

		/// <summary>
		/// One volume as the operating system lists it.
		/// </summary>
		public class ConfigEntry
		{
			private readonly string volumeName;
			private readonly string deviceName;
			private readonly string driveType;
			private readonly string fileSystem;
			private readonly string label;
			private readonly long capacity;
			private readonly List<ConfigModels.ConfigRange> extents;
			private readonly List<string> mountPoints;

			public ConfigEntry(string volumeName, string deviceName, string driveType, string fileSystem, string label, long capacity, List<ConfigModels.ConfigRange> extents, List<string> mountPoints)
			{
				this.volumeName = volumeName;
				this.deviceName = deviceName;
				this.driveType = driveType;
				this.fileSystem = fileSystem;
				this.label = label;
				this.capacity = capacity;
				this.extents = extents;
				this.mountPoints = mountPoints;
			}

			/// <summary>
			/// The volume's GUID path (\\?\Volume{...}\).
			/// </summary>
			public string GetVolumeName()
			{
				return volumeName;
			}

			/// <summary>
			/// The volume's device name.
			/// </summary>
			public string GetDeviceName()
			{
				return deviceName;
			}

			/// <summary>
			/// The drive type.
			/// </summary>
			public string GetDriveType()
			{
				return driveType;
			}

			/// <summary>
			/// The file system's name.
			/// </summary>
			public string GetFileSystem()
			{
				return fileSystem;
			}

			/// <summary>
			/// The volume label.
			/// </summary>
			public string GetLabel()
			{
				return label;
			}

			/// <summary>
			/// The size in bytes.
			/// </summary>
			public long GetCapacity()
			{
				return capacity;
			}

			/// <summary>
			/// Where the volume lies on the disks.
			/// </summary>
			public List<ConfigModels.ConfigRange> GetExtents()
			{
				return extents;
			}

			/// <summary>
			/// The volume's mount points.
			/// </summary>
			public List<string> GetMountPoints()
			{
				return mountPoints;
			}
		}
	}

	/// <summary>
	/// Parts of the operating system's volume list.
	/// </summary>
	public static class ConfigModels
	{
		/// <summary>
		/// A run of bytes of a volume on one disk.
		/// </summary>
		public class ConfigRange
		{
			/// <summary>
			/// The disk number.
			/// </summary>
			public uint DiskNumber { get; set; }

			/// <summary>
			/// The byte offset on the disk.
			/// </summary>
			public long StartOffset { get; set; }

			/// <summary>
			/// The length in bytes.
			/// </summary>
			public long Length { get; set; }
		}
	}
}
