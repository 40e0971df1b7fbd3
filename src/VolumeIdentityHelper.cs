using System;
using DiscUtils;

/// <summary>
/// Gives volumes the identity that disk-image backups know them by.
/// </summary>
public static class VolumeIdentityHelper
{
	/// <summary>
	/// The identity a disk-image backup gives this volume (VolumeInfo.Identity): a GPT partition's
	/// unique GUID; otherwise the disk signature (bytes 0-3) and the volume's byte offset on the disk
	/// (bytes 4-11).
	/// </summary>
	public static Guid GetVolumeIdentity(PhysicalVolumeInfo volume)
	{
		if (volume.VolumeType == PhysicalVolumeType.GptPartition)
		{
			return volume.PartitionIdentity;
		}
		byte[] bytes = new byte[16];
		BitConverter.GetBytes(volume.DiskSignature).CopyTo(bytes, 0);
		BitConverter.GetBytes(volume.PhysicalStartSector * DiskImageReader.SectorSize).CopyTo(bytes, 4);
		return new Guid(bytes);
	}
}
