using System;
using System.Collections.Generic;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// A volume in the layout of a disk image.
	/// </summary>
	public class VolumeInfo
	{
		public Guid Identity { get; set; }

		public string Label { get; set; }

		public string TypeAsString { get; set; }

		public FileSystemType FileSystemType { get; set; }

		public byte BiosType { get; set; }

		public bool BiosIsActive { get; set; }

		/// <summary>
		/// Index of the volume's entry in the MBR, or -1 when it has none.
		/// </summary>
		public int MBRPartitionIndex { get; set; } = -1;

		public bool Enabled { get; set; }

		public VolumeInfoBackupOptions BackupOptions { get; set; }

		public long UsedSpace { get; set; }

		/// <summary>
		/// Whether the volume holds what the machine starts from: an active MBR partition or an EFI
		/// system partition.
		/// </summary>
		public bool IsBoot { get; set; }

		/// <summary>
		/// Whether the volume can be backed up; see <see cref="DiskImageReader"/> for the rule.
		/// </summary>
		public bool Supported { get; set; }

		/// <summary>
		/// Whether the volume lies on a dynamic (LDM) disk.
		/// </summary>
		public bool Dynamic { get; set; }

		public string GuidName { get; set; }

		public long GuidAttributes { get; set; }

		public List<Extent> Extent { get; set; } = new List<Extent>();
	}

	/// <summary>
	/// A run of bytes of a volume on one disk.
	/// </summary>
	public class Extent
	{
		public uint DiskNumber { get; set; }

		public long StartOffset { get; set; }

		public long Length { get; set; }
	}
}
