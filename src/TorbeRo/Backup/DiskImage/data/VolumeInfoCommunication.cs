using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// A volume of a disk as the disk provider reports it, with the partition fields of the
	/// partition it lies on.
	/// </summary>
	public class VolumeInfoCommunication
	{
		public Guid Identity { get; set; }

		/// <summary>
		/// The identity Windows gives the volume (\\?\Volume{...}), when it has one.
		/// </summary>
		public Guid? WindowsVolumeIdentity { get; set; }

		public string Label { get; set; }

		public string[] MountPoints { get; set; } = new string[0];

		public string TypeAsString { get; set; }

		public string DriveType { get; set; }

		public FileSystemType FileSystemType { get; set; }

		public long Length { get; set; }

		public long UsedSpace { get; set; }

		public bool Enabled { get; set; }

		/// <summary>
		/// Whether the volume lies on a dynamic (LDM) disk.
		/// </summary>
		public bool Dynamic { get; set; }

		/// <summary>
		/// Whether the volume's file system can be backed up.
		/// </summary>
		public bool Supported { get; set; }

		public bool IsBoot { get; set; }

		public bool RequiredBySystem { get; set; }

		public byte BiosType { get; set; }

		public bool BiosIsActive { get; set; }

		public long GuidAttributes { get; set; }

		public string GuidName { get; set; }

		public List<ExtentCommunication> Extent { get; set; } = new List<ExtentCommunication>();

		public VolumeInfoBackupOptions BackupOptions { get; set; } = new VolumeInfoBackupOptions();

		/// <summary>
		/// The mount points joined by ", ".
		/// </summary>
		[XmlIgnore]
		public string MountPointsInfo
		{
			get { return MountPoints == null ? string.Empty : string.Join(", ", MountPoints); }
		}

		[XmlIgnore]
		public string LengthString
		{
			get { return ByteSize.Format(Length); }
		}

		[XmlIgnore]
		public string UsedSpaceString
		{
			get { return ByteSize.Format(UsedSpace); }
		}
	}

	/// <summary>
	/// A run of bytes of a volume on one disk.
	/// </summary>
	public class ExtentCommunication
	{
		public uint DiskNumber { get; set; }

		public long StartOffset { get; set; }

		public long Length { get; set; }
	}
}
