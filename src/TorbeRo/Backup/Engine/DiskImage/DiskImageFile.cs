using System;

namespace TorbeRo.Backup.Engine.DiskImage
{
	/// <summary>
	/// A stored file of a disk-image backup, known by its history path; two files with one path
	/// are equal.
	/// </summary>
	public class DiskImageFile
	{
		public string HistoryPath { get; set; }

		public override bool Equals(object obj)
		{
			DiskImageFile other = obj as DiskImageFile;
			return other != null && string.Equals(HistoryPath, other.HistoryPath, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return HistoryPath == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(HistoryPath);
		}
	}
}
