using System;
using System.Collections.Generic;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A plan that restores files and folders.
	/// </summary>
	public class RestorePlan : BaseRestorePlan
	{
		public RestorePlan()
		{
			Items = new PlanItems();
			Versions = new List<RestoreVersion>();
			RestoreToOriginalLocation = true;
		}

		/// <summary>
		/// The paths restored, unless RestoreType is Selected.
		/// </summary>
		public PlanItems Items { get; set; }

		/// <summary>
		/// The file versions restored when RestoreType is Selected.
		/// </summary>
		public List<RestoreVersion> Versions { get; set; }

		public RestorePlanType RestorePlanType { get; set; }

		public bool RestoreToOriginalLocation { get; set; }

		public string Destination { get; set; }

		public bool SkipExistingFiles { get; set; }

		public bool OnlyNewFiles { get; set; }

		public bool RestoreDeletedFiles { get; set; }

		public bool RestoreNTFSPermissions { get; set; }

		/// <summary>
		/// The versions are taken as of the backup date rather than the modification date.
		/// </summary>
		public bool UseBackupDate { get; set; }

		public DateTime RestoreFromPointInTime { get; set; }
	}

	/// <summary>
	/// One version of a file to restore.
	/// </summary>
	public class RestoreVersion
	{
		public string Path { get; set; }

		public DateTime ModifyDate { get; set; }
	}

	public enum RestorePlanType
	{
		Files
	}
}
