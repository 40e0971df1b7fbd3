using System;
using System.Collections.Generic;
using TorbeRo.Backup.Engine.Utils;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A file and folder backup plan.
	/// </summary>
	public class Plan : BaseBackupPlan
	{
		public Plan()
		{
			Items = new PlanItems();
			ExcludedItems = new PlanItems();
			BackupFilter = new FilterSettings();
			CompressionFilter = new FilterSettings();
			ExcludeFodlerList = new List<string>();
			SaveDeletedDataAllowed = true;
		}

		public PlanItems Items { get; set; }

		public PlanItems ExcludedItems { get; set; }

		public List<string> ExcludeFodlerList { get; set; }

		public FilterSettings BackupFilter { get; set; }

		/// <summary>
		/// Which files are compressed.
		/// </summary>
		public FilterSettings CompressionFilter { get; set; }

		public bool UseShareReadWriteModeOnError { get; set; }

		public bool BackupEmptyFolders { get; set; }

		public bool UseIgnoreErrorsOnPathNotFound { get; set; }

		public bool BackupNTFSPermissions { get; set; }

		/// <summary>
		/// Simple mode: files are kept as plain copies under CustomPath.
		/// </summary>
		public bool IsSimple { get; set; }

		public string CustomPath { get; set; }

		public bool AlwaysUseVSS { get; set; }

		public bool UseFastNtfsScan { get; set; }

		/// <summary>
		/// Only files modified after this time are backed up; DateTime.MinValue for no limit.
		/// </summary>
		public DateTime BackupOnlyAfterUTC { get; set; }

		/// <summary>
		/// Files modified since this time are backed up again in full.
		/// </summary>
		public DateTime ReBackupModifiedSinceUTC { get; set; }

		public bool SaveDeletedDataAllowed { get; set; }

		public bool SaveDeletedDataInCloud { get; set; }

		public bool DeleteCloudVersionIfDeletedLocally { get; set; }

		/// <summary>
		/// Days after which the cloud version of a locally deleted file is deleted.
		/// </summary>
		public int DeleteIfDeletedLocallyAfter { get; set; }

		/// <summary>
		/// BackupOnlyAfterUTC as a UTC time, also when it was read back from the plan file as local time.
		/// </summary>
		public DateTime GetRealBackupOnlyAfterUTC()
		{
			return BackupOnlyAfterUTC.Kind == DateTimeKind.Local ? BackupOnlyAfterUTC.ToUniversalTime() : DateTime.SpecifyKind( BackupOnlyAfterUTC, DateTimeKind.Utc );
		}
	}
}
