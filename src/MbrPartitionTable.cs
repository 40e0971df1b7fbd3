using System;
using System.Collections.Generic;
using System.IO;
using DiscUtils;

/// <summary>
/// The four primary entries of a master boot record, read without following extended partitions.
/// </summary>
public class MbrPartitionTable
{
	private const int SectorSize = 512;
	private const int EntriesOffset = 0x1BE;
	private readonly List<Entry> entries = new List<Entry>();

	/// <summary>
	/// Reads the used entries from the first sector of the stream; the geometry is the disk's, the
	/// entries are read by their LBA fields.
	/// </summary>
	public MbrPartitionTable(Stream disk, Geometry geometry)
	{
		byte[] sector = ReadFirstSector(disk);
		for (int i = 0; i < 4; i++)
		{
			int offset = EntriesOffset + i * 16;
			byte type = sector[offset + 4];
			if (type != 0)
			{
				entries.Add(new Entry(type, BitConverter.ToUInt32(sector, offset + 8), BitConverter.ToUInt32(sector, offset + 12)));
			}
		}
	}

	public int Count
	{
		get { return entries.Count; }
	}

	public Entry this[int index]
	{
		get { return entries[index]; }
	}

	/// <summary>
	/// Whether the first sector of the stream ends with the boot signature 0x55 0xAA.
	/// </summary>
	public static bool HasBootSignature(Stream disk)
	{
		if (disk.Length < SectorSize)
		{
			return false;
		}
		byte[] sector = ReadFirstSector(disk);
		return sector[510] == 0x55 && sector[511] == 0xAA;
	}

	private static byte[] ReadFirstSector(Stream disk)
	{
		byte[] sector = new byte[SectorSize];
		disk.Position = 0;
		int read = 0;
		int count;
		while (read < SectorSize && (count = disk.Read(sector, read, SectorSize - read)) > 0)
		{
			read += count;
		}
		return sector;
	}

	/// <summary>
	/// One used primary entry.
	/// </summary>
	public class Entry
	{
		public Entry(byte biosType, long firstSector, long sectorCount)
		{
			BiosType = biosType;
			FirstSector = firstSector;
			SectorCount = sectorCount;
		}

		public byte BiosType { get; private set; }

		public long FirstSector { get; private set; }

		public long SectorCount { get; private set; }

		public long LastSector
		{
			get { return FirstSector + SectorCount - 1; }
		}
	}
}
