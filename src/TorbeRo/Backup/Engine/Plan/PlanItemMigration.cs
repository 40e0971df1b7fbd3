using System;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Base.StreamImpl;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A stored file version that a plan copy moves: its storage path (the item's path) and what
	/// history records of it.
	/// </summary>
	public class PlanItemMigration : PlanItem
	{
		public PlanItemMigration( string path ) : base( path )
		{
		}

		public string HistoryPath { get; set; }

		/// <summary>
		/// The history database's id of the version.
		/// </summary>
		public long IdFileVersion { get; set; }

		public long FileSize { get; set; }

		public DateTime ModifiedDateTimeUTC { get; set; }

		public bool IsBroken { get; set; }

		public CloudFileContext Parameters { get; set; }

		public long DBDifferentialParentID { get; set; }

		public int DifferentialPageSize { get; set; }

		/// <summary>
		/// The stored object to copy.
		/// </summary>
		public FileSource File { get; set; }
	}
}
