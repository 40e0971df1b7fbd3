using System;
using System.Collections.Generic;
using System.Linq;
using TorbeRo.Backup.Engine.Utils;
using TorbeRo.Base.Encryption;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// What a file backup run uploads and how: filters, compression, encryption and storage options.
	/// </summary>
	public interface IBackupFileSettings
	{
		FilterSettings BackupFilter { get; }

		/// <summary>
		/// Which files are compressed; with no filter, <see cref="UseCompression"/> alone decides.
		/// </summary>
		FilterSettings CompressionFilter { get; }

		/// <summary>
		/// Folders left out of the backup.
		/// </summary>
		List<string> ExcludeFodlerList { get; }

		bool UseCompression { get; set; }

		bool UseEncryption { get; set; }

		EncryptionAlgorithm EncryptionAlgorithm { get; set; }

		int EncryptionKeySize { get; set; }

		string EncryptionPassword { get; set; }

		bool UseServerSideEncryption { get; set; }

		TorbeRo.S3Client.S3.StorageClass StorageClass { get; set; }

		/// <summary>
		/// Whether a file that cannot be opened for reading alone is opened again with read-write sharing.
		/// </summary>
		bool UseShareReadWriteModeOnError { get; set; }

		bool BackupEmptyFolders { get; set; }

		/// <summary>
		/// Whether files are stored as plain copies under their own names rather than in the engine's format.
		/// </summary>
		bool IsSimple { get; set; }

		/// <summary>
		/// The storage folder a simple backup writes to.
		/// </summary>
		string CustomPath { get; set; }

		/// <summary>
		/// Whether files are read from a volume snapshot even when they are not locked.
		/// </summary>
		bool AlwaysUseVSS { get; set; }

		bool UseFastNtfsScan { get; set; }

		/// <summary>
		/// Only files modified after this time are backed up; null backs up all.
		/// </summary>
		DateTime? BackupOnlyAfterUTC { get; set; }

		bool UseBlockLevelUpload { get; set; }

		bool UseDifferentialUpload { get; set; }
	}

	/// <summary>
	/// The settings of a backup run given on the command line rather than saved in a plan.
	/// </summary>
	public class BackupSettings : IBackupFileSettings
	{
		public BackupSettings()
		{
			BackupFilter = new FilterSettings();
			CompressionFilter = new FilterSettings();
			ExcludeFodlerList = new List<string>();
		}

		/// <summary>
		/// The settings of a run of the plan; its excluded items join the folder exclusions.
		/// </summary>
		public BackupSettings( Plan plan ) : this()
		{
			Copy( plan.BackupFilter, BackupFilter );
			Copy( plan.CompressionFilter, CompressionFilter );
			ExcludeFodlerList.AddRange( plan.ExcludeFodlerList );
			ExcludeFodlerList.AddRange( plan.ExcludedItems.Select( item => item.Path ) );
			UseCompression = plan.UseCompression;
			UseEncryption = plan.UseEncryption;
			EncryptionAlgorithm = plan.EncryptionAlgorithm;
			EncryptionKeySize = plan.EncryptionKeySize;
			EncryptionPassword = plan.EncryptionPassword;
			UseServerSideEncryption = plan.UseServerSideEncryption;
			StorageClass = plan.StorageClass;
			UseShareReadWriteModeOnError = plan.UseShareReadWriteModeOnError;
			BackupEmptyFolders = plan.BackupEmptyFolders;
			IsSimple = plan.IsSimple;
			CustomPath = plan.CustomPath;
			AlwaysUseVSS = plan.AlwaysUseVSS;
			UseFastNtfsScan = plan.UseFastNtfsScan;
			BackupOnlyAfterUTC = plan.BackupOnlyAfterUTC == DateTime.MinValue ? (DateTime?)null : plan.GetRealBackupOnlyAfterUTC();
			UseDifferentialUpload = plan.UseDifferentialUpload;
		}

		private static void Copy( FilterSettings source, FilterSettings target )
		{
			if ( source != null )
			{
				target.FilterType = source.FilterType;
				target.Filters.AddRange( source.Filters );
				target.IncludeSystemAndHidden = source.IncludeSystemAndHidden;
			}
		}

		public FilterSettings BackupFilter { get; }

		public FilterSettings CompressionFilter { get; }

		public List<string> ExcludeFodlerList { get; }

		public bool UseCompression { get; set; }

		public bool UseEncryption { get; set; }

		public EncryptionAlgorithm EncryptionAlgorithm { get; set; }

		public int EncryptionKeySize { get; set; }

		public string EncryptionPassword { get; set; }

		public bool UseServerSideEncryption { get; set; }

		public TorbeRo.S3Client.S3.StorageClass StorageClass { get; set; }

		public bool UseShareReadWriteModeOnError { get; set; }

		public bool BackupEmptyFolders { get; set; }

		public bool IsSimple { get; set; }

		public string CustomPath { get; set; }

		public bool AlwaysUseVSS { get; set; }

		public bool UseFastNtfsScan { get; set; }

		public DateTime? BackupOnlyAfterUTC { get; set; }

		public bool UseBlockLevelUpload { get; set; }

		public bool UseDifferentialUpload { get; set; }
	}
}
