using System.Collections.Generic;
using System.IO;
using DiscUtils.Ntfs;
using DiscUtils.Streams;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// Reads where the files of an NTFS volume lie on it.
	/// </summary>
	public static class ExtentReader
	{
		/// <summary>
		/// The extents of every file the file system lists under its current NtfsOptions.
		/// </summary>
		public static List<StreamExtent> GetFileExtents(NtfsFileSystem fileSystem)
		{
			List<StreamExtent> extents = new List<StreamExtent>();
			foreach (string path in fileSystem.GetFiles(string.Empty, "*.*", SearchOption.AllDirectories))
			{
				extents.AddRange(fileSystem.PathToExtents(path));
			}
			return extents;
		}
	}
}
