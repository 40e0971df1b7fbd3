using System;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A plan that restores data from a storage.
	/// </summary>
	public abstract class BaseRestorePlan : BasePlan
	{
		public RestoreType RestoreType { get; set; }

		/// <summary>
		/// The time whose versions are restored when RestoreType is CustomPoint.
		/// </summary>
		public DateTime PointInTime { get; set; }

		/// <summary>
		/// The backup prefix (folder in the storage) restored from.
		/// </summary>
		public string RestoreSourcePrefix { get; set; }

		/// <summary>
		/// Whether the plan is deleted after it has run.
		/// </summary>
		public DeletePlan DeletePlan { get; set; }

		/// <summary>
		/// Limits the restore bandwidth.
		/// </summary>
		public bool LimitRestore { get; set; }

		/// <summary>
		/// How fast archived (Glacier) data is brought back.
		/// </summary>
		public GlacierRestoreTier GlacierRestoreTier { get; set; }
	}

	/// <summary>
	/// Which versions a restore takes; the image values are the restore kinds of disk image listings.
	/// </summary>
	public enum RestoreType
	{
		Latest,
		CustomPoint,
		Selected,
		ImagesByDiskId,
		ImagesToDisk,
		ImagesAsVhd,
		FullStorage = Latest,
		Folder4d = CustomPoint
	}

	public enum DeletePlan
	{
		None,
		Purge
	}

	public enum GlacierRestoreTier
	{
		Standard,
		Bulk,
		Expedited
	}
}
