using System;

/// <summary>
/// The NTFS geometry fields of a volume's boot sector. Stands in for DiscUtils'
/// Ntfs.BiosParameterBlock, which the package keeps internal.
/// </summary>
public class NtfsBootSector
{
	public int BytesPerCluster { get; private set; }

	public long MftCluster { get; private set; }

	public long MftMirrorCluster { get; private set; }

	public int MftRecordSize { get; private set; }

	/// <summary>
	/// Reads the fields from the boot sector that starts at offset in buffer.
	/// </summary>
	public static NtfsBootSector FromBytes(byte[] buffer, int offset)
	{
		int bytesPerSector = BitConverter.ToUInt16(buffer, offset + 0x0B);
		int bytesPerCluster = bytesPerSector * DecodeSize(buffer[offset + 0x0D]);
		byte rawRecordSize = buffer[offset + 0x40];
		return new NtfsBootSector
		{
			BytesPerCluster = bytesPerCluster,
			MftCluster = BitConverter.ToInt64(buffer, offset + 0x30),
			MftMirrorCluster = BitConverter.ToInt64(buffer, offset + 0x38),
			MftRecordSize = rawRecordSize >= 0x80 ? 1 << (256 - rawRecordSize) : rawRecordSize * bytesPerCluster
		};
	}

	/// <summary>
	/// Sectors per cluster: values above 0x80 are the negated power of two.
	/// </summary>
	private static int DecodeSize(byte raw)
	{
		return raw > 0x80 ? 1 << (256 - raw) : raw;
	}
}
