using System;
using TorbeRo.Backup.Engine.Cloud.Connection;

namespace TorbeRo.Backup.Engine.PlanHistory
{
	/// <summary>
	/// Opens the local history databases, kept in SQLite.
	/// </summary>
	public static class SqliteDatabaseAccessor
	{
		/// <summary>
		/// The history database of the engine.
		/// </summary>
		public static DatabaseUtil BaseDatabaseUtil
		{
			get { return new DatabaseUtil( EngineSettings.CurrentDatabaseFilePath ); }
		}

		/// <summary>
		/// The history database that records the account's backups: the engine's database file, which
		/// keeps every account's destinations apart.
		/// </summary>
		public static DatabaseUtil GetDatabaseUtil( BaseConnection connection, bool flag )
		{
			return new DatabaseUtil( EngineSettings.CurrentDatabaseFilePath );
		}
	}

	/// <summary>
	/// A progress message of work on a history database.
	/// </summary>
	public class DatabaseEventArgs : EventArgs
	{
		public DatabaseEventArgs( string message )
		{
			Message = message;
		}

		public string Message { get; }
	}
}
