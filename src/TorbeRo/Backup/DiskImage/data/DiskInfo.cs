using System.Collections.Generic;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// The disks of a disk-image plan or backup.
	/// </summary>
	public class DiskInfo : List<DiskInfoCommunication>
	{
	}
}
