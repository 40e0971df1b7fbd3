using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.DBUtils;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Backup.Engine.Sql;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Status.Error;
using TorbeRo.Base.Encryption;
using TorbeRo.Base.StreamImpl;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// Runs database plans against SQL Server (the stand-in). A backup stores each file of each
	/// selected database as a version of the source path SqlServer/instance/database/file name, all
	/// files of a run under the run's time; a restore writes back the files of the database's latest
	/// backup, or of the latest not after the plan's point in time.
	/// </summary>
	public static class DatabasePlanRunner
	{
		public const string KeyRoot = "SqlServer";

		public static void Run( BasePlan plan, PlanStatus status, ICancelable cancelable )
		{
			BaseConnection account = plan.GetActualConnection();
			if ( account == null )
			{
				throw new InvalidOperationException( "The plan's account no longer exists." );
			}
			var errors = new List<string>();
			var backup = plan as BackupDatabasePlan;
			if ( backup != null )
			{
				Backup( backup, account, status, cancelable, errors );
			}
			else
			{
				Restore( (RestoreDatabasePlan)plan, account, status, cancelable, errors );
			}
			status.FailedFileCount += errors.Count;
			if ( errors.Count > 0 )
			{
				status.Error = new BaseError( string.Join( Environment.NewLine, errors ) );
			}
		}

		/// <summary>
		/// The source path under which the file of the database is stored.
		/// </summary>
		public static string SourcePath( string instanceName, string database, string fileName )
		{
			return KeyRoot + "/" + SqlServerInstance.FolderName( instanceName ) + "/" + database + "/" + fileName;
		}

		private static void Backup( BackupDatabasePlan plan, BaseConnection account, PlanStatus status, ICancelable cancelable, List<string> errors )
		{
			if ( account.IsRestoreOnly )
			{
				throw new InvalidOperationException( "The plan's account " + account.DisplayName + " is restore-only." );
			}
			if ( plan.UseEncryption && string.IsNullOrEmpty( plan.EncryptionPassword ) )
			{
				throw new InvalidKeyException( "Encryption is on but no encryption password is set." );
			}
			SqlServerInstance instance = SqlServerInstance.Connect( plan.InstanceName, plan.WindowsAuthentication, plan.UserName );
			IList<string> databases = plan.DatabaseSelectionType == DatabaseSelectionType.AllDatabases ? instance.GetDatabases() : plan.Databases;
			if ( databases.Count == 0 )
			{
				throw new InvalidOperationException( "No databases are selected for backup." );
			}
			var storage = new BackupStorage( account );
			string runTime = BackupStorage.NewVersionName( DateTime.UtcNow );
			foreach ( string database in databases.TakeWhile( database => !cancelable.IsCanceled ) )
			{
				string source = SourcePath( instance.Name, database, string.Empty ), current = source;
				var paths = new List<string>();
				long size = 0;
				try
				{
					foreach ( string file in instance.GetFiles( database ) )
					{
						current = SourcePath( instance.Name, database, Path.GetFileName( file ) );
						paths.Add( current );
						size += Store( plan, storage, file, current, storage.FileKey( current ) + "/" + runTime );
					}
					// A backup of a database is complete or not there: it counts once all its files are stored.
					status.DataSize += size;
					status.UploadedFileCount += paths.Count;
					paths.ForEach( path => storage.History.AddHistoryRecord( plan.ID, OperationTypes.Backup, path, null ) );
				}
				catch ( Exception e ) when ( e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException || e is InvalidDataException )
				{
					paths.Select( path => storage.FileKey( path ) + "/" + runTime ).Where( storage.Storage.Exists ).ToList().ForEach( storage.Delete );
					errors.Add( current + ": " + e.Message );
					storage.History.AddHistoryRecord( plan.ID, OperationTypes.Backup, current, e.Message );
				}
				ApplyRetention( plan, storage, source );
			}
		}

		/// <summary>
		/// Deletes the backups of the database stored under the source path, each with all its files,
		/// that the plan's retention no longer keeps, once the retention delay has passed.
		/// </summary>
		private static void ApplyRetention( BackupDatabasePlan plan, BackupStorage storage, string source )
		{
			List<string[]> versions = StoredVersions( storage.Storage, storage.Prefix + source );
			List<string> backups = versions.Select( parts => parts[ 1 ] ).Distinct().OrderByDescending( name => name, StringComparer.Ordinal ).ToList();
			foreach ( string[] parts in versions )
			{
				DateTime stored = BackupStorage.VersionTime( parts[ 1 ] );
				if ( PlanRunner.Kept( plan, backups.Take( backups.IndexOf( parts[ 1 ] ) ).Select( BackupStorage.VersionTime ).ToList(), stored ) )
					continue;
				storage.Delete( storage.Prefix + source + string.Join( "/", parts ) );
				PlanRunner.WriteLog( plan, "Retention deleted " + source + parts[ 0 ] + " stored " + stored.ToString( "u", CultureInfo.InvariantCulture ) );
			}
		}

		/// <summary>
		/// The versions stored under the key prefix of a database, each as its file name and version name.
		/// </summary>
		private static List<string[]> StoredVersions( IAccountStorage storage, string keyPrefix )
		{
			return storage.List( keyPrefix ).Select( key => key.Substring( keyPrefix.Length ).Split( '/' ) )
				.Where( parts => parts.Length == 2 && BackupStorage.IsVersionName( parts[ 1 ] ) ).ToList();
		}

		/// <summary>
		/// Stores the file as a version of the source path, with the plan's compression and encryption,
		/// and records it in history; with Verify, reads the stored version back and compares. Returns
		/// the bytes stored.
		/// </summary>
		private static long Store( BackupDatabasePlan plan, BackupStorage storage, string file, string sourcePath, string key )
		{
			var info = new FileInfo( file );
			var version = new FileVersion
			{
				HistoryPath = sourcePath,
				StorageKey = key,
				ModifyDateUTC = info.LastWriteTimeUtc,
				OriginalSize = info.Length,
				IsCompressed = plan.UseCompression
			};
			byte[] hash;
			using ( Stream source = info.OpenRead() )
			{
				hash = Hash( source );
				source.Position = 0;
				storage.Store( plan.ID, version, source, BackupStorage.EncryptionOf( plan.UseEncryption, plan.EncryptionAlgorithm, plan.EncryptionKeySize ), plan.EncryptionPassword );
			}
			if ( plan.Verify )
			{
				StoredVersionHeader header;
				using ( Stream content = StoredVersion.OpenContent( storage.Storage.OpenRead( version.StorageKey ), plan.EncryptionPassword, out header ) )
				{
					if ( !Hash( content ).SequenceEqual( hash ) )
					{
						throw new InvalidDataException( "The stored copy does not match the database file." );
					}
				}
			}
			return version.CompressedSize;
		}

		private static byte[] Hash( Stream content )
		{
			using ( SHA256 sha = SHA256.Create() )
			{
				return sha.ComputeHash( content );
			}
		}

		private static void Restore( RestoreDatabasePlan plan, BaseConnection account, PlanStatus status, ICancelable cancelable, List<string> errors )
		{
			if ( !string.IsNullOrEmpty( plan.RestoreSourcePrefix ) )
			{
				account = account.Clone();
				account.BackupPath = plan.RestoreSourcePrefix;
			}
			IAccountStorage storage = account.OpenStorage();
			string prefix = BackupStorage.PrefixOf( account );
			DatabaseUtil history = SqliteDatabaseAccessor.GetDatabaseUtil( account, false );
			foreach ( RestoreDatabase restore in plan.DatabaseRestores.TakeWhile( restore => !cancelable.IsCanceled ) )
			{
				string source = SourcePath( restore.InstanceName, restore.DatabaseName, string.Empty );
				try
				{
					status.UploadedFileCount += RestoreDatabase( plan, restore, storage, prefix + source, status );
					history.AddHistoryRecord( plan.ID, OperationTypes.Restore, source, null );
				}
				catch ( Exception e ) when ( e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException || e is InvalidDataException || e is InvalidKeyException )
				{
					errors.Add( source + ": " + e.Message );
					history.AddHistoryRecord( plan.ID, OperationTypes.Restore, source, e.Message );
				}
			}
		}

		/// <summary>
		/// Restores the database's chosen backup, stored under the key prefix, into the target instance
		/// under its new name; returns the number of files written.
		/// </summary>
		private static int RestoreDatabase( RestoreDatabasePlan plan, RestoreDatabase restore, IAccountStorage storage, string keyPrefix, PlanStatus status )
		{
			DateTime? until = plan.RestoreType == RestoreType.CustomPoint ? plan.PointInTime.ToUniversalTime() : (DateTime?)null;
			List<string[]> versions = StoredVersions( storage, keyPrefix );
			string chosen = versions.Select( parts => parts[ 1 ] )
				.Where( version => until == null || string.CompareOrdinal( version, BackupStorage.NewVersionName( until.Value ) ) <= 0 )
				.OrderBy( version => version, StringComparer.Ordinal ).LastOrDefault();
			if ( chosen == null )
			{
				throw new InvalidOperationException( "The storage holds no backup of database " + restore.DatabaseName + " of instance " + restore.InstanceName + ( until == null ? "." : " up to " + plan.PointInTime + "." ) );
			}
			string instanceName = string.IsNullOrEmpty( plan.DestinationInstanceName ) ? restore.InstanceName : plan.DestinationInstanceName;
			string name = string.IsNullOrEmpty( restore.NewDatabaseName ) ? restore.DatabaseName : restore.NewDatabaseName;
			SqlServerInstance target = SqlServerInstance.Connect( instanceName, plan.WindowsAuthentication, plan.UserName );
			if ( target.Exists( name ) )
			{
				if ( !plan.Overwrite )
				{
					throw new InvalidOperationException( "Database " + name + " exists on instance " + instanceName + " and the plan does not overwrite it." );
				}
				if ( target.GetConnectionCount( name ) > 0 && !plan.CloseConnection )
				{
					throw new InvalidOperationException( "Database " + name + " is in use and the plan does not close its connections." );
				}
			}
			// The plan's file mask picks the files; the command's default mask restores them all.
			string mask = string.IsNullOrEmpty( plan.FileMask ) || plan.FileMask == App.Resources.StringTable.os() ? "*" : plan.FileMask;
			List<string> fileNames = versions.Where( parts => parts[ 1 ] == chosen && Wildcard.Matches( mask, parts[ 0 ] ) ).Select( parts => parts[ 0 ] ).ToList();
			if ( fileNames.Count == 0 )
			{
				throw new InvalidOperationException( "No file of the backup of database " + restore.DatabaseName + " matches the file mask " + mask + "." );
			}
			// A target path that is taken (by a file other than one of the files of the database
			// replaced, or by a folder) or whose folder is a file leaves the existing database as it
			// is; so does a file of the backup that cannot be read (a wrong password, damaged data),
			// as every file is read first.
			var paths = new List<string>();
			foreach ( string fileName in fileNames )
			{
				string folder = SqlServerInstance.IsLogFile( fileName ) ? plan.LogPath : plan.DataPath;
				string newFileName = fileName.StartsWith( restore.DatabaseName, StringComparison.OrdinalIgnoreCase ) ? name + fileName.Substring( restore.DatabaseName.Length ) : fileName;
				paths.Add( Path.GetFullPath( Path.Combine( string.IsNullOrEmpty( folder ) ? target.DatabaseFolder( name ) : folder, newFileName ) ) );
			}
			IEnumerable<string> replaced = target.Exists( name ) ? target.GetFiles( name ).Select( Path.GetFullPath ) : new string[ 0 ];
			string taken = paths.FirstOrDefault( path => File.Exists( path ) && !replaced.Contains( path ) || Directory.Exists( path ) || File.Exists( Path.GetDirectoryName( path ) ) );
			if ( taken != null )
			{
				throw new IOException( "The path " + taken + " exists already, or its folder is a file." );
			}
			var temps = new List<string>();
			var headers = new List<StoredVersionHeader>();
			var files = new List<string>();
			try
			{
				foreach ( string fileName in fileNames )
				{
					StoredVersionHeader header;
					temps.Add( Path.GetTempFileName() );
					using ( Stream content = StoredVersion.OpenContent( storage.OpenRead( keyPrefix + fileName + "/" + chosen ), plan.EncryptionPassword, out header ) )
					using ( Stream written = File.Create( temps[ temps.Count - 1 ] ) )
					{
						content.CopyTo( written );
						status.DataSize += written.Length;
					}
					headers.Add( header );
				}
				if ( target.Exists( name ) )
				{
					target.CloseConnections( name );
					target.Drop( name );
				}
				for ( int i = 0; i < fileNames.Count; i++ )
				{
					string path = paths[ i ];
					Directory.CreateDirectory( Path.GetDirectoryName( path ) );
					File.Move( temps[ i ], path );
					files.Add( path );
					File.SetLastWriteTimeUtc( path, headers[ i ].ModifyDateUTC );
				}
			}
			catch
			{
				// A restore that fails part way leaves no part of the database behind.
				files.ForEach( File.Delete );
				if ( Directory.Exists( target.DatabaseFolder( name ) ) && !Directory.EnumerateFileSystemEntries( target.DatabaseFolder( name ) ).Any() )
				{
					Directory.Delete( target.DatabaseFolder( name ) );
				}
				throw;
			}
			finally
			{
				temps.ForEach( File.Delete );
			}
			target.Attach( name, files );
			return files.Count;
		}
	}
}
