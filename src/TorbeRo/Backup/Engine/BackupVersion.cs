using System;
using TorbeRo.Backup.Engine.PlanHistory;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// One stored version of a file.
	/// </summary>
	public class BackupVersion : DeletableItem, IBackupVersion
	{
		protected BackupVersion() : base( null, null, 0 )
		{
		}

		public BackupVersion( BackupTarget target, string path ) : base( target, path, 0 )
		{
		}

		/// <summary>
		/// The key of the stored object in the account's storage.
		/// </summary>
		public string StorageKey { get; set; }

		public DateTime? ModifyDateUTC { get; set; }

		public long CompressedSize { get; set; }

		/// <summary>
		/// Null when storage does not tell.
		/// </summary>
		public bool? IsCompressed { get; set; }

		/// <summary>
		/// Null when storage does not tell.
		/// </summary>
		public bool? IsEncrypted { get; set; }

		/// <summary>
		/// The path of the file on the computer it was backed up from.
		/// </summary>
		public string HistoryPath { get; set; }

		/// <summary>
		/// Whether the version was stored block by block (the block-level format).
		/// </summary>
		public bool IsBlockLevel { get; set; }

		/// <summary>
		/// Whether a block-level version holds the whole file rather than the blocks changed since
		/// the previous one; null when storage does not tell.
		/// </summary>
		public bool? IsBlockLevelFullVersion { get; set; }

		public int BlockLevelRevision { get; set; }

		/// <summary>
		/// Whether the version's stored data is damaged or incomplete.
		/// </summary>
		public bool IsBroken { get; set; }

		/// <summary>
		/// The modify date in local time.
		/// </summary>
		public DateTime? GetModifyDate()
		{
			return ModifyDateUTC?.ToLocalTime();
		}

		/// <summary>
		/// The stored size.
		/// </summary>
		public override long GetSize() { return CompressedSize; }
	}
}
