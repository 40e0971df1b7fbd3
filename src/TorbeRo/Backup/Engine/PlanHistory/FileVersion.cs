using System;

namespace TorbeRo.Backup.Engine.PlanHistory
{
	/// <summary>
	/// A stored version of a file as the local history database records it.
	/// </summary>
	public class FileVersion
	{
		/// <summary>
		/// The history database's id of the version.
		/// </summary>
		public long DBId { get; set; }

		/// <summary>
		/// The path of the file on the computer it was backed up from.
		/// </summary>
		public string HistoryPath { get; set; }

		/// <summary>
		/// The initialisation vector of the encrypted file name; null when the name is stored as is.
		/// </summary>
		public byte[] FileNameIV { get; set; }

		public DateTime ModifyDateUTC { get; set; }

		/// <summary>
		/// Null when not recorded.
		/// </summary>
		public long? OriginalSize { get; set; }

		public long CompressedSize { get; set; }

		public bool IsBroken { get; set; }

		/// <summary>
		/// The key of the stored object in the account's storage.
		/// </summary>
		public string StorageKey { get; set; }

		public bool IsCompressed { get; set; }

		public bool IsEncrypted { get; set; }

		/// <summary>
		/// Whether the version holds only the pages changed since its parent version.
		/// </summary>
		public bool IsDifferential { get; set; }

		/// <summary>
		/// The <see cref="DBId"/> of the version a differential version builds on.
		/// </summary>
		public long DBDifferentialParentID { get; set; }

		public int DifferentialPageSize { get; set; }

		/// <summary>
		/// Whether the version was stored block by block (the block-level format).
		/// </summary>
		public bool IsBlockLevel { get; set; }

		public int BlockLevelRevision { get; set; }
	}

	/// <summary>
	/// A stored version of a file that can be read back.
	/// </summary>
	public interface IBackupVersion
	{
	}
}
