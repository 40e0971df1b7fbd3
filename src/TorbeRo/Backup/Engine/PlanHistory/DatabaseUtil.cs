using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;
using TorbeRo.Backup.Engine.Cloud.Connection;

namespace TorbeRo.Backup.Engine.PlanHistory
{
	/// <summary>
	/// Reads and maintains a local history database.
	/// </summary>
	public class DatabaseUtil
	{
		private readonly string databaseFile;

		public DatabaseUtil( string databaseFile )
		{
			this.databaseFile = databaseFile;
		}

		/// <summary>
		/// The history id of the account's destination.
		/// </summary>
		public int a( BaseConnection connection )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// How many file versions history holds for the destination.
		/// </summary>
		public long G( int destinationId )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Every file version history holds for the destination.
		/// </summary>
		public IEnumerable<FileVersion> f( int destinationId )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The file version with the given <see cref="FileVersion.DBId"/>.
		/// </summary>
		public FileVersion g( long id )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Compacts the database file, reporting progress through the handler.
		/// </summary>
		public void ShrinkDatabase( EventHandler<DatabaseEventArgs> progress )
		{
			if ( !File.Exists( databaseFile ) )
			{
				progress( this, new DatabaseEventArgs( "There is no history database at " + databaseFile + "." ) );
				return;
			}
			long before = new FileInfo( databaseFile ).Length;
			progress( this, new DatabaseEventArgs( "Shrinking the history database " + databaseFile + " (" + before + " bytes)..." ) );
			using ( DbConnection connection = OpenConnection( databaseFile ) )
			using ( DbCommand command = connection.CreateCommand() )
			{
				command.CommandText = "VACUUM";
				command.ExecuteNonQuery();
			}
			progress( this, new DatabaseEventArgs( "The history database is shrunk from " + before + " to " + new FileInfo( databaseFile ).Length + " bytes." ) );
		}

		/// <summary>
		/// An open connection to the SQLite database file, which is created when missing.
		/// </summary>
		public static DbConnection OpenConnection( string file )
		{
			var connection = new SqliteConnection( new SqliteConnectionStringBuilder { DataSource = file }.ConnectionString );
			connection.Open();
			return connection;
		}
	}
}
