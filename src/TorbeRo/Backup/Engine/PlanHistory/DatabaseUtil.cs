using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.DBUtils;

namespace TorbeRo.Backup.Engine.PlanHistory
{
	/// <summary>
	/// Reads and maintains a local history database: the destinations (an account's bucket and
	/// storage prefix), the file versions stored in each, and the records of the items plan runs met.
	/// </summary>
	public class DatabaseUtil
	{
		private const string Schema =
			"CREATE TABLE IF NOT EXISTS destinations (id INTEGER PRIMARY KEY AUTOINCREMENT, account_id TEXT NOT NULL, bucket TEXT NOT NULL, prefix TEXT NOT NULL, UNIQUE (account_id, bucket, prefix));" +
			"CREATE TABLE IF NOT EXISTS file_versions (id INTEGER PRIMARY KEY AUTOINCREMENT, destination_id INTEGER NOT NULL, plan_id TEXT NOT NULL, history_path TEXT NOT NULL, storage_key TEXT NOT NULL, modify_date_utc INTEGER NOT NULL, original_size INTEGER, compressed_size INTEGER NOT NULL, is_compressed INTEGER NOT NULL, is_encrypted INTEGER NOT NULL, is_broken INTEGER NOT NULL, backup_date_utc INTEGER NOT NULL);" +
			"CREATE INDEX IF NOT EXISTS file_versions_path ON file_versions (destination_id, history_path);" +
			"CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, plan_id TEXT NOT NULL, operation INTEGER NOT NULL, date_utc INTEGER NOT NULL, path TEXT NOT NULL, error TEXT);" +
			"CREATE TABLE IF NOT EXISTS deleted_files (destination_id INTEGER NOT NULL, history_path TEXT NOT NULL, deleted_utc INTEGER NOT NULL, PRIMARY KEY (destination_id, history_path));";

		private const string VersionColumns = "id, history_path, storage_key, modify_date_utc, original_size, compressed_size, is_compressed, is_encrypted, is_broken";

		private readonly string databaseFile;

		public DatabaseUtil( string databaseFile )
		{
			this.databaseFile = databaseFile;
		}

		/// <summary>
		/// Opens the database, creating the file and its tables when they are missing.
		/// </summary>
		internal SqliteConnection Open()
		{
			Directory.CreateDirectory( Path.GetDirectoryName( Path.GetFullPath( databaseFile ) ) );
			var connection = new SqliteConnection( new SqliteConnectionStringBuilder { DataSource = databaseFile, DefaultTimeout = 30 }.ToString() );
			connection.Open();
			using ( SqliteCommand command = Command( connection, Schema ) )
			{
				command.ExecuteNonQuery();
			}
			return connection;
		}

		private static SqliteCommand Command( SqliteConnection connection, string sql, params object[] values )
		{
			SqliteCommand command = connection.CreateCommand();
			command.CommandText = sql;
			for ( int i = 0; i < values.Length; i++ )
			{
				command.Parameters.AddWithValue( "@p" + i, values[ i ] ?? DBNull.Value );
			}
			return command;
		}

		private object Scalar( string sql, params object[] values )
		{
			using ( SqliteConnection connection = Open() )
			using ( SqliteCommand command = Command( connection, sql, values ) )
			{
				return command.ExecuteScalar();
			}
		}

		private void Execute( string sql, params object[] values )
		{
			using ( SqliteConnection connection = Open() )
			using ( SqliteCommand command = Command( connection, sql, values ) )
			{
				command.ExecuteNonQuery();
			}
		}

		private List<FileVersion> Versions( string where, params object[] values )
		{
			var versions = new List<FileVersion>();
			using ( SqliteConnection connection = Open() )
			using ( SqliteCommand command = Command( connection, "SELECT " + VersionColumns + " FROM file_versions WHERE " + where, values ) )
			using ( SqliteDataReader reader = command.ExecuteReader() )
			{
				while ( reader.Read() )
				{
					versions.Add( new FileVersion
					{
						DBId = reader.GetInt64( 0 ),
						HistoryPath = reader.GetString( 1 ),
						StorageKey = reader.GetString( 2 ),
						ModifyDateUTC = new DateTime( reader.GetInt64( 3 ), DateTimeKind.Utc ),
						OriginalSize = reader.IsDBNull( 4 ) ? (long?)null : reader.GetInt64( 4 ),
						CompressedSize = reader.GetInt64( 5 ),
						IsCompressed = reader.GetInt64( 6 ) != 0,
						IsEncrypted = reader.GetInt64( 7 ) != 0,
						IsBroken = reader.GetInt64( 8 ) != 0
					} );
				}
			}
			return versions;
		}

		/// <summary>
		/// The history id of the account's destination (its ID, bucket and storage prefix), added
		/// when history has none yet.
		/// </summary>
		public int GetDestinationId( BaseConnection connection )
		{
			object[] key = { connection.ID.ToString(), connection.Bucket ?? string.Empty, BackupStorage.PrefixOf( connection ) };
			Execute( "INSERT OR IGNORE INTO destinations (account_id, bucket, prefix) VALUES (@p0, @p1, @p2)", key );
			return Convert.ToInt32( Scalar( "SELECT id FROM destinations WHERE account_id = @p0 AND bucket = @p1 AND prefix = @p2", key ) );
		}

		/// <summary>
		/// How many file versions history holds for the destination.
		/// </summary>
		public long GetFileVersionCount( int destinationId )
		{
			return Convert.ToInt64( Scalar( "SELECT COUNT(*) FROM file_versions WHERE destination_id = @p0", destinationId ) );
		}

		/// <summary>
		/// Every file version history holds for the destination, oldest first.
		/// </summary>
		public IEnumerable<FileVersion> GetFileVersions( int destinationId )
		{
			return Versions( "destination_id = @p0 ORDER BY id", destinationId );
		}

		/// <summary>
		/// The file version with the given <see cref="FileVersion.DBId"/>; null when there is none.
		/// </summary>
		public FileVersion GetFileVersion( long id )
		{
			List<FileVersion> found = Versions( "id = @p0", id );
			return found.Count > 0 ? found[ 0 ] : null;
		}

		/// <summary>
		/// The version stored last of the file at the source path in the destination; null when none is.
		/// </summary>
		public FileVersion GetLatestVersion( int destinationId, string historyPath )
		{
			List<FileVersion> found = Versions( "destination_id = @p0 AND history_path = @p1 ORDER BY id DESC LIMIT 1", destinationId, historyPath );
			return found.Count > 0 ? found[ 0 ] : null;
		}

		/// <summary>
		/// Records a version stored in the destination by the plan (Guid.Empty for none); sets and
		/// returns its <see cref="FileVersion.DBId"/>.
		/// </summary>
		public long AddFileVersion( int destinationId, Guid planId, FileVersion version )
		{
			using ( SqliteConnection connection = Open() )
			{
				using ( SqliteCommand command = Command( connection,
					"INSERT INTO file_versions (destination_id, plan_id, history_path, storage_key, modify_date_utc, original_size, compressed_size, is_compressed, is_encrypted, is_broken, backup_date_utc) " +
					"VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)",
					destinationId, planId.ToString(), version.HistoryPath, version.StorageKey, version.ModifyDateUTC.Ticks, version.OriginalSize,
					version.CompressedSize, version.IsCompressed ? 1 : 0, version.IsEncrypted ? 1 : 0, version.IsBroken ? 1 : 0, DateTime.UtcNow.Ticks ) )
				{
					command.ExecuteNonQuery();
				}
				using ( SqliteCommand command = Command( connection, "SELECT last_insert_rowid()" ) )
				{
					version.DBId = Convert.ToInt64( command.ExecuteScalar() );
				}
			}
			return version.DBId;
		}

		/// <summary>
		/// Forgets the version stored under the key in the destination.
		/// </summary>
		public void DeleteFileVersion( int destinationId, string storageKey )
		{
			Execute( "DELETE FROM file_versions WHERE destination_id = @p0 AND storage_key = @p1", destinationId, storageKey );
		}

		/// <summary>
		/// Since when the file at the source path is deleted from its source: the time a run first
		/// told so (now, when none did before); null, and the time forgotten, when it is not deleted.
		/// </summary>
		public DateTime? DeletedLocally( int destinationId, string historyPath, bool deleted )
		{
			if ( !deleted )
			{
				Execute( "DELETE FROM deleted_files WHERE destination_id = @p0 AND history_path = @p1", destinationId, historyPath );
				return null;
			}
			Execute( "INSERT OR IGNORE INTO deleted_files (destination_id, history_path, deleted_utc) VALUES (@p0, @p1, @p2)", destinationId, historyPath, DateTime.UtcNow.Ticks );
			return new DateTime( Convert.ToInt64( Scalar( "SELECT deleted_utc FROM deleted_files WHERE destination_id = @p0 AND history_path = @p1", destinationId, historyPath ) ), DateTimeKind.Utc );
		}

		/// <summary>
		/// Whether a backup run found the file at the source path deleted from its source.
		/// </summary>
		public bool IsDeletedLocally( int destinationId, string historyPath )
		{
			return Scalar( "SELECT 1 FROM deleted_files WHERE destination_id = @p0 AND history_path = @p1", destinationId, historyPath ) != null;
		}

		/// <summary>
		/// Records an item a run of the plan met, with the error it met (null when none).
		/// </summary>
		public void AddHistoryRecord( Guid planId, OperationTypes operation, string path, string error )
		{
			Execute( "INSERT INTO history (plan_id, operation, date_utc, path, error) VALUES (@p0, @p1, @p2, @p3, @p4)",
				planId.ToString(), (int)operation, DateTime.UtcNow.Ticks, path, error );
		}

		/// <summary>
		/// The records of the plan's runs of the given kind since the time, oldest first.
		/// </summary>
		public List<HistoryRecord> GetHistoryRecords( Guid planId, OperationTypes operation, DateTime since )
		{
			var records = new List<HistoryRecord>();
			using ( SqliteConnection connection = Open() )
			using ( SqliteCommand command = Command( connection, "SELECT path, error FROM history WHERE plan_id = @p0 AND operation = @p1 AND date_utc >= @p2 ORDER BY id",
				planId.ToString(), (int)operation, since.ToUniversalTime().Ticks ) )
			using ( SqliteDataReader reader = command.ExecuteReader() )
			{
				while ( reader.Read() )
				{
					records.Add( new HistoryRecord( reader.GetString( 0 ), reader.IsDBNull( 1 ) ? null : reader.GetString( 1 ) ) );
				}
			}
			return records;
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
			using ( SqliteConnection connection = Open() )
			using ( SqliteCommand command = connection.CreateCommand() )
			{
				command.CommandText = "VACUUM";
				command.ExecuteNonQuery();
			}
			progress( this, new DatabaseEventArgs( "The history database is shrunk from " + before + " to " + new FileInfo( databaseFile ).Length + " bytes." ) );
		}
	}
}
