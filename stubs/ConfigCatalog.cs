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
		public static List<ConfigEntry> A()
		{
			var entries = new List<ConfigEntry>();
			foreach (VolumeInfoCommunication volume in new DiskInfoProvider().GetDisks(null).SelectMany(disk => disk.Volumes))
			{
				string fileSystem = volume.FileSystemType == FileSystemType.Unknown ? "RAW" : volume.FileSystemType.ToString().ToUpperInvariant();
				entries.Add(new ConfigEntry("\\\\?\\Volume{" + volume.Identity + "}\\", "\\Device\\HarddiskVolume" + (entries.Count + 1), volume.DriveType, fileSystem,
					volume.Label, volume.Length,
					volume.Extent.Select(extent => new ConfigModels.ConfigRange { EMM = extent.DiskNumber, EMm = extent.StartOffset, EMN = extent.Length }).ToList(),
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
			public string D()
			{
				return volumeName;
			}

			/// <summary>
			/// The volume's device name.
			/// </summary>
			public string a()
			{
				return deviceName;
			}

			/// <summary>
			/// The drive type.
			/// </summary>
			public string C()
			{
				return driveType;
			}

			/// <summary>
			/// The file system's name.
			/// </summary>
			public string d()
			{
				return fileSystem;
			}

			/// <summary>
			/// The volume label.
			/// </summary>
			public string E()
			{
				return label;
			}

			/// <summary>
			/// The size in bytes.
			/// </summary>
			public long b()
			{
				return capacity;
			}

			/// <summary>
			/// Where the volume lies on the disks.
			/// </summary>
			public List<ConfigModels.ConfigRange> B()
			{
				return extents;
			}

			/// <summary>
			/// The volume's mount points.
			/// </summary>
			public List<string> c()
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
			public uint EMM { get; set; }

			/// <summary>
			/// The byte offset on the disk.
			/// </summary>
			public long EMm { get; set; }

			/// <summary>
			/// The length in bytes.
			/// </summary>
			public long EMN { get; set; }
		}
	}
}
