using System;
using System.Collections.Generic;
using DiscUtils.Streams;
using TorbeRo.Backup.DiskImage.data;

/// <summary>
/// One disk with the layout of its volumes, as a disk-image backup reads it.
/// </summary>
public class DiskImageInfo
{
	private readonly Guid diskId;
	private readonly PartitionTableType partitionTableType;
	private readonly List<VolumeInfo> volumes = new List<VolumeInfo>();
	private bool enabled;

	public DiskImageInfo(Guid diskId, PartitionTableType partitionTableType)
	{
		this.diskId = diskId;
		this.partitionTableType = partitionTableType;
	}

	/// <summary>
	/// The disk's id.
	/// </summary>
	public Guid SZ()
	{
		return diskId;
	}

	/// <summary>
	/// The disk's partitioning scheme.
	/// </summary>
	public PartitionTableType sE()
	{
		return partitionTableType;
	}

	/// <summary>
	/// The disk's volumes.
	/// </summary>
	public List<VolumeInfo> sB()
	{
		return volumes;
	}

	/// <summary>
	/// Includes the disk in, or leaves it out of, the next read.
	/// </summary>
	public void Sy(bool enable)
	{
		enabled = enable;
	}

	/// <summary>
	/// Takes a snapshot of the disk's enabled volumes for reading.
	/// </summary>
	public void sI(bool useVss, bool writable, Guid taskId, bool directAccess)
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Opens one volume of the snapshot taken by sI.
	/// </summary>
	public SparseStream sj(VolumeInfo volume)
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Releases the snapshot taken by sI.
	/// </summary>
	public void sN()
	{
		throw new NotImplementedException();
	}
}
