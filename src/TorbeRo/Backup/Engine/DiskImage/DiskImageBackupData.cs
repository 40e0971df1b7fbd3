using System.Collections.Generic;

namespace TorbeRo.Backup.Engine.DiskImage
{
	/// <summary>
	/// The stored files of one disk-image backup.
	/// </summary>
	public class DiskImageBackupData
	{
		public List<DiskImageFile> Files { get; set; } = new List<DiskImageFile>();
	}
}
