using System.IO;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.PlanHistory;

namespace TorbeRo.Backup.Engine.DiskImage
{
	/// <summary>
	/// Reads the stored data of disk-image versions straight from an account.
	/// </summary>
	public static class VersionDownloader
	{
		/// <summary>
		/// Opens the stored data of a version in the account, decoded (decompressed and decrypted with
		/// the decryption password of the engine's advanced options) or as stored; this download
		/// reports no progress.
		/// </summary>
		public static Stream OpenVersion(IBackupVersion version, BaseConnection account, DownloadProgress progress, bool decode)
		{
			Stream stored = new BackupStorage(account).Storage.OpenRead(((BackupVersion)version).StorageKey);
			if (!decode)
			{
				return stored;
			}
			TorbeRo.Base.StreamImpl.StoredVersionHeader header;
			return TorbeRo.Base.StreamImpl.StoredVersion.OpenContent(stored, AdvancedOptions.Instance.DecryptionPassword, out header);
		}
	}

	/// <summary>
	/// Receives the progress of a VersionDownloader.OpenVersion download.
	/// </summary>
	public abstract class DownloadProgress
	{
	}
}
