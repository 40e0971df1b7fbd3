using System;
using System.Collections.Generic;
using DiscUtils;
using DiscUtils.Streams;
using TorbeRo.Backup.DiskImage.data;
using VolumeInfo = TorbeRo.Backup.DiskImage.data.VolumeInfo;

/// <summary>
/// One disk with the layout of its volumes, as a disk-image backup reads it.
/// </summary>
public class DiskImageInfo
{
	private readonly Guid diskId;
	private readonly PartitionTableType partitionTableType;
	private readonly List<VolumeInfo> volumes = new List<VolumeInfo>();
	private bool enabled;
	private SnapshotStream snapshot;
	private bool snapshotWritable;

	public DiskImageInfo(Guid diskId, PartitionTableType partitionTableType)
	{
		this.diskId = diskId;
		this.partitionTableType = partitionTableType;
	}

	/// <summary>
	/// The disk the layout was read from.
	/// </summary>
	public VirtualDisk Source { get; set; }

	/// <summary>
	/// The disk's id.
	/// </summary>
	public Guid GetDiskId()
	{
		return diskId;
	}

	/// <summary>
	/// The disk's partitioning scheme.
	/// </summary>
	public PartitionTableType GetPartitionTableType()
	{
		return partitionTableType;
	}

	/// <summary>
	/// The disk's volumes.
	/// </summary>
	public List<VolumeInfo> GetVolumes()
	{
		return volumes;
	}

	/// <summary>
	/// Includes the disk in, or leaves it out of, the next read.
	/// </summary>
	public void SetEnabled(bool enable)
	{
		enabled = enable;
	}

	/// <summary>
	/// Takes a snapshot of the disk for reading its enabled volumes: what is written through a
	/// writable snapshot stays in it, never reaching the disk. The shadow copy, the task id and
	/// direct access have no bearing on disk-image files.
	/// </summary>
	public void TakeSnapshot(bool useVss, bool writable, Guid taskId, bool directAccess)
	{
		if (!enabled)
		{
			throw new InvalidOperationException("Disk " + diskId + " is not enabled for reading.");
		}
		if (snapshot != null)
		{
			throw new InvalidOperationException("Disk " + diskId + " has a snapshot already.");
		}
		snapshot = new SnapshotStream(Source.Content, Ownership.None);
		snapshot.Snapshot();
		snapshotWritable = writable;
	}

	/// <summary>
	/// Opens one enabled volume of the snapshot taken by TakeSnapshot.
	/// </summary>
	public SparseStream OpenVolume(VolumeInfo volume)
	{
		if (snapshot == null)
		{
			throw new InvalidOperationException("Disk " + diskId + " has no snapshot.");
		}
		if (!volumes.Contains(volume) || !volume.Enabled)
		{
			throw new InvalidOperationException("Volume " + volume.Identity + " is not an enabled volume of disk " + diskId + ".");
		}
		if (volume.Extent.Count != 1)
		{
			throw new NotSupportedException("Volume " + volume.Identity + " spans " + volume.Extent.Count + " extents.");
		}
		SparseStream content = new SubStream(snapshot, Ownership.None, volume.Extent[0].StartOffset, volume.Extent[0].Length);
		return snapshotWritable ? content : SparseStream.ReadOnly(content, Ownership.Dispose);
	}

	/// <summary>
	/// Reads the disk's bytes at the offset from the snapshot taken by TakeSnapshot.
	/// </summary>
	public int ReadSnapshot(long offset, byte[] buffer, int count)
	{
		snapshot.Position = offset;
		return StreamUtilities.ReadMaximum(snapshot, buffer, 0, count);
	}

	/// <summary>
	/// Releases the snapshot taken by TakeSnapshot.
	/// </summary>
	public void ReleaseSnapshot()
	{
		if (snapshot != null)
		{
			snapshot.Dispose();
			snapshot = null;
		}
	}
}
