using System;
using DiscUtils;

/// <summary>
/// Reads the volume layout of a disk for a disk-image backup.
/// </summary>
public static class DiskImageReader
{
	/// <summary>
	/// The disk's id, partitioning scheme and volumes with their extents.
	/// </summary>
	public static DiskImageInfo A(VirtualDisk disk)
	{
		throw new NotImplementedException();
	}
}
