using System;
using System.Text;
using DiscUtils;
using DiscUtils.Partitions;

/// <summary>
/// The ids of a dynamic (LDM) disk, read from its private header. Stands in for DiscUtils'
/// LogicalDiskManager.DynamicDisk, which the package keeps internal.
/// </summary>
public class DynamicDisk
{
	private const int SectorSize = 512;

	/// <summary>
	/// Reads the private header: sector 6 on an MBR disk, the last sector of the LDM metadata
	/// partition on a GPT disk.
	/// </summary>
	public DynamicDisk(VirtualDisk disk)
	{
		long headerPosition = 0;
		if (disk.Partitions is BiosPartitionTable)
		{
			headerPosition = 6 * SectorSize;
		}
		else
		{
			foreach (PartitionInfo partition in disk.Partitions.Partitions)
			{
				if (partition.GuidType == GuidPartitionTypes.WindowsLdmMetadata)
				{
					headerPosition = partition.LastSector * SectorSize;
				}
			}
		}
		if (headerPosition == 0)
		{
			throw new InvalidOperationException("The disk has no LDM private header.");
		}

		byte[] header = new byte[SectorSize];
		disk.Content.Position = headerPosition;
		disk.Content.Read(header, 0, header.Length);
		Id = new Guid(ReadText(header, 0x30, 0x40));
		string groupId = ReadText(header, 0xB0, 0x40);
		GroupId = groupId.Length == 0 ? Guid.Empty : new Guid(groupId);
	}

	public Guid Id { get; private set; }

	public Guid GroupId { get; private set; }

	private static string ReadText(byte[] buffer, int offset, int length)
	{
		return Encoding.ASCII.GetString(buffer, offset, length).Trim('\0');
	}
}
