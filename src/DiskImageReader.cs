using System;
using System.IO;
using System.Linq;
using System.Text;
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using TorbeRo.Backup.DiskImage;
using TorbeRo.Backup.DiskImage.data;
using VolumeInfo = TorbeRo.Backup.DiskImage.data.VolumeInfo;

/// <summary>
/// Reads the volume layout of a disk for a disk-image backup. A volume can be backed up when it lies
/// on a basic disk in a partition of a type in <see cref="SupportedBiosTypes"/> (MBR) or
/// <see cref="SupportedGuidTypes"/> (GPT), or fills a disk that has no partition table.
/// </summary>
public static class DiskImageReader
{
	public const int SectorSize = 512;

	/// <summary>
	/// FAT12, FAT16 (small, large, LBA), NTFS/exFAT, FAT32 (CHS, LBA) and the Windows recovery type.
	/// </summary>
	public static readonly uint[] SupportedBiosTypes = { BiosPartitionTypes.Fat12, BiosPartitionTypes.Fat16Small, BiosPartitionTypes.Fat16, BiosPartitionTypes.Ntfs, BiosPartitionTypes.Fat32, BiosPartitionTypes.Fat32Lba, BiosPartitionTypes.Fat16Lba, 0x27 };

	/// <summary>
	/// Basic data, EFI system and Windows recovery partitions.
	/// </summary>
	public static readonly Guid[] SupportedGuidTypes = { GuidPartitionTypes.WindowsBasicData, GuidPartitionTypes.EfiSystem, GuidPartitionTypes.WindowsRecovery };

	/// <summary>
	/// The disk's id, partitioning scheme and volumes with their extents (on disk number 0; the caller
	/// numbers the disks).
	/// </summary>
	public static DiskImageInfo ReadDisk(VirtualDisk disk)
	{
		DiscUtilsSetup.Register();
		PartitionTableType tableType = !disk.IsPartitioned ? PartitionTableType.None
			: disk.Partitions is GuidPartitionTable ? PartitionTableType.Gpt : PartitionTableType.Mbr;
		var info = new DiskImageInfo(DiskIdOf(disk, tableType), tableType) { Source = disk };
		foreach (PhysicalVolumeInfo physical in new VolumeManager(disk).GetPhysicalVolumes())
		{
			info.GetVolumes().Add(ReadVolume(physical));
		}
		return info;
	}

	/// <summary>
	/// A GPT disk is known by its disk GUID, any other by its MBR signature (as the first four bytes).
	/// </summary>
	public static Guid DiskIdOf(VirtualDisk disk, PartitionTableType tableType)
	{
		return tableType == PartitionTableType.Gpt ? disk.Partitions.DiskGuid : new Guid(disk.Signature, 0, 0, new byte[8]);
	}

	private static VolumeInfo ReadVolume(PhysicalVolumeInfo physical)
	{
		var bios = physical.Partition as BiosPartitionInfo;
		var guid = physical.Partition as GuidPartitionInfo;
		bool dynamic = physical.BiosType == BiosPartitionTypes.WindowsDynamicVolume || (guid != null && (guid.GuidType == GuidPartitionTypes.WindowsLdmData || guid.GuidType == GuidPartitionTypes.WindowsLdmMetadata));
		var volume = new VolumeInfo
		{
			Identity = VolumeIdentityHelper.GetVolumeIdentity(physical),
			TypeAsString = physical.Partition == null ? "Unpartitioned" : physical.Partition.TypeAsString,
			BiosType = physical.BiosType,
			BiosIsActive = bios != null && bios.IsActive,
			MBRPartitionIndex = bios == null ? -1 : bios.PrimaryIndex,
			GuidName = guid == null ? null : guid.Name,
			GuidAttributes = guid == null ? 0 : guid.Attributes,
			Dynamic = dynamic,
			IsBoot = (bios != null && bios.IsActive) || (guid != null && guid.GuidType == GuidPartitionTypes.EfiSystem),
			Supported = !dynamic && (physical.Partition == null
				|| (bios != null && SupportedBiosTypes.Contains((uint)bios.BiosType))
				|| (guid != null && SupportedGuidTypes.Contains(guid.GuidType)))
		};
		volume.Extent.Add(new Extent { StartOffset = physical.PhysicalStartSector * SectorSize, Length = physical.Length });
		volume.UsedSpace = physical.Length;
		try
		{
			using (Stream content = physical.Open())
			{
				ReadFileSystem(content, volume);
			}
		}
		catch (Exception e)
		{
			Log.Warn("The file system of volume " + volume.Identity + " could not be read: " + e.Message);
		}
		return volume;
	}

	/// <summary>
	/// Tells the file system by its boot sector, and reads its label (and for NTFS the used space).
	/// </summary>
	private static void ReadFileSystem(Stream content, VolumeInfo volume)
	{
		byte[] boot = new byte[SectorSize];
		content.Position = 0;
		if (content.Read(boot, 0, boot.Length) < boot.Length)
		{
			return;
		}
		string oem = Encoding.ASCII.GetString(boot, 3, 8);
		if (oem == "NTFS    ")
		{
			volume.FileSystemType = FileSystemType.Ntfs;
			content.Position = 0;
			using (var ntfs = new NtfsFileSystem(content))
			{
				volume.Label = ntfs.VolumeLabel;
				volume.UsedSpace = ntfs.UsedSpace;
			}
		}
		else if (oem == "EXFAT   ")
		{
			volume.FileSystemType = FileSystemType.ExFat;
		}
		else if (oem.StartsWith("ReFS", StringComparison.Ordinal))
		{
			volume.FileSystemType = FileSystemType.ReFs;
		}
		else if (Encoding.ASCII.GetString(boot, 0x52, 8) == "FAT32   ")
		{
			volume.FileSystemType = FileSystemType.Fat32;
			volume.Label = Encoding.ASCII.GetString(boot, 0x47, 11).Trim();
		}
		else if (Encoding.ASCII.GetString(boot, 0x36, 3) == "FAT")
		{
			volume.FileSystemType = FileSystemType.Fat;
			volume.Label = Encoding.ASCII.GetString(boot, 0x2B, 11).Trim();
		}
	}
}
