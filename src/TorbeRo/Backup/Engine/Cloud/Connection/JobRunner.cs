using System;
using System.IO;
using System.Linq;
using TorbeRo.Backup.Engine.Utils;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// A job on an account's stored files that reports its progress as text.
	/// </summary>
	public abstract class JobRunner
	{
		protected JobRunner( BaseConnection connection, string[] filters )
		{
			Connection = connection;
			Filters = filters;
		}

		protected BaseConnection Connection { get; private set; }

		/// <summary>
		/// Which files the job handles, as paths (see Selects).
		/// </summary>
		protected string[] Filters { get; private set; }

		protected event EventHandler<EventArgs<string>> Progress;

		/// <summary>
		/// Adds a handler of the job's progress messages.
		/// </summary>
		public void AddProgressHandler( EventHandler<EventArgs<string>> handler )
		{
			Progress += handler;
		}

		/// <summary>
		/// Runs the job to its end.
		/// </summary>
		public abstract void Run();

		protected void Report( string format, params object[] args )
		{
			var handler = Progress;
			if ( handler != null )
				handler( this, new EventArgs<string>( string.Format( format, args ) ) );
		}

		/// <summary>
		/// A path as a storage key: '/'-separated, without a leading separator.
		/// </summary>
		public static string ToKey( string path )
		{
			return path.Replace( '\\', '/' ).TrimStart( '/' );
		}

		/// <summary>
		/// Whether the filters (paths; none: all) select the key: it starts with one of them.
		/// </summary>
		public static bool Selects( string[] filters, string key )
		{
			return filters == null || filters.Length == 0 || filters.Any( f => key.StartsWith( ToKey( f ), StringComparison.Ordinal ) );
		}
	}

	/// <summary>
	/// Seeds the account: uploads the local files and folders the filters name to its storage under
	/// their final names (the backup prefix and the file's path).
	/// </summary>
	public class SeedingJob : JobRunner
	{
		public SeedingJob( BaseConnection connection, string[] filters ) : base( connection, filters )
		{
		}

		public override void Run()
		{
			if ( Filters == null || Filters.Length == 0 )
			{
				Report( "No files are selected to seed." );
				return;
			}
			var storage = Connection.OpenStorage();
			int count = 0;
			foreach ( var filter in Filters )
			{
				var path = Path.GetFullPath( filter );
				var files = File.Exists( path ) ? new[] { path } : Directory.Exists( path ) ? Directory.GetFiles( path, "*", SearchOption.AllDirectories ) : null;
				if ( files == null )
				{
					Report( "Not found: {0}", filter );
					continue;
				}
				foreach ( var file in files )
				{
					var key = Connection.BackupPrefix + ToKey( file );
					using ( var data = File.OpenRead( file ) )
						storage.Write( key, data );
					Report( "Seeded {0} as {1}", file, key );
					count++;
				}
			}
			Report( "{0} files seeded.", count );
		}
	}

	/// <summary>
	/// Renames the selected files in the account's cloud storage to the names the engine uses: a
	/// file stored outside the engine's folders moves under the account's backup prefix.
	/// </summary>
	public class CloudRenameJob : JobRunner
	{
		public CloudRenameJob( BaseConnection connection, string[] filters ) : base( connection, filters )
		{
		}

		public override void Run()
		{
			var storage = Connection.OpenStorage();
			int count = 0;
			foreach ( var key in storage.List( string.Empty ) )
			{
				if ( key.StartsWith( EngineSettings.S3FolderPrefix, StringComparison.Ordinal ) || !Selects( Filters, key ) )
					continue;
				var target = Connection.BackupPrefix + key;
				using ( var data = storage.OpenRead( key ) )
					storage.Write( target, data );
				storage.Delete( key );
				Report( "Renamed {0} to {1}", key, target );
				count++;
			}
			Report( "{0} files renamed.", count );
		}
	}
}
