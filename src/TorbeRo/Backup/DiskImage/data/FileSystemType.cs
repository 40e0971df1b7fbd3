namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// The file system found on a volume.
	/// </summary>
	public enum FileSystemType
	{
		Unknown,
		Fat,
		Fat32,
		ExFat,
		Ntfs,
		ReFs
	}

	/// <summary>
	/// The partitioning scheme of a disk.
	/// </summary>
	public enum PartitionTableType
	{
		None,
		Mbr,
		Gpt
	}
}
