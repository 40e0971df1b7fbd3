using System;
using System.Collections.Generic;
using System.Linq;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Backup.Engine.Status;

namespace TorbeRo.Backup.Engine.DBUtils
{
	/// <summary>
	/// Reads the records of plan runs from the local history database.
	/// </summary>
	public static class HistoryQuery
	{
		/// <summary>
		/// The item records of the plan's runs of the given kind since the given time, with the fields
		/// in the set (all when it is empty). The three flags select nothing: history keeps one kind of
		/// item record.
		/// </summary>
		public static IEnumerable<HistoryRecord> GetRecords( Guid planId, OperationTypes operation, bool flag1, bool flag2,
			bool flag3, DateTime since, HistoryFieldSet<HistoryFields> fields )
		{
			bool all = fields.Count == 0;
			return SqliteDatabaseAccessor.GetDatabaseUtil( null, false ).GetHistoryRecords( planId, operation, since )
				.Select( record => new HistoryRecord( all || fields.Contains( HistoryFields.Path ) ? record.GetPath() : null,
					all || fields.Contains( HistoryFields.Error ) ? record.GetError() : null ) )
				.ToList();
		}
	}

	/// <summary>
	/// What history records of one item in a run.
	/// </summary>
	public class HistoryRecord
	{
		private readonly string path;
		private readonly string error;

		public HistoryRecord( string path, string error )
		{
			this.path = path;
			this.error = error;
		}

		public string GetPath() { return path; }

		/// <summary>
		/// The error the item met, or null.
		/// </summary>
		public string GetError() { return error; }
	}

	/// <summary>
	/// The fields of a history record.
	/// </summary>
	public enum HistoryFields
	{
		Path,
		Error
	}

	/// <summary>
	/// The fields a history query reads.
	/// </summary>
	public class HistoryFieldSet<T> : HashSet<T> where T : struct
	{
	}
}
