// Stands in for SQL Server, which database plans back up and restore. Each instance is a folder under
// the engine setting SqlServerRoot (default: SqlServer in the data folder), named as the instance with
// '\' written as '$'; each database is a folder in it that holds the database's files (log files end
// in .ldf, the others are data files). A database whose files were restored elsewhere lists their
// paths in files.txt in its folder. A file <database>.connections beside the folder lists the
// database's open connections, one a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorbeRo.Backup.Engine.Sql
{
	/// <summary>
	/// An instance of the SQL Server stand-in.
	/// </summary>
	public class SqlServerInstance
	{
		private const string FileList = "files.txt";

		private SqlServerInstance( string name )
		{
			Name = name;
			Folder = Path.Combine( Root, FolderName( name ) );
		}

		/// <summary>
		/// The folder that holds the instances.
		/// </summary>
		public static string Root
		{
			get
			{
				string root = EngineSettings.Instance.SqlServerRoot;
				return string.IsNullOrEmpty( root ) ? Path.Combine( EngineSettings.DefaultSettingsFolder, "SqlServer" ) : root;
			}
		}

		public string Name { get; }

		public string Folder { get; }

		/// <summary>
		/// The instance's name as one folder name.
		/// </summary>
		public static string FolderName( string instanceName )
		{
			return instanceName.Replace( '\\', '$' ).Replace( '/', '$' );
		}

		/// <summary>
		/// Logs in to the instance: it must exist, and a login with SQL Server authentication needs a
		/// user name.
		/// </summary>
		public static SqlServerInstance Connect( string instanceName, bool windowsAuthentication, string userName )
		{
			if ( string.IsNullOrEmpty( instanceName ) )
			{
				throw new InvalidOperationException( "No SQL Server instance is given." );
			}
			var instance = new SqlServerInstance( instanceName );
			if ( !Directory.Exists( instance.Folder ) )
			{
				throw new InvalidOperationException( "SQL Server instance " + instanceName + " is not found." );
			}
			if ( !windowsAuthentication && string.IsNullOrEmpty( userName ) )
			{
				throw new UnauthorizedAccessException( "Login to " + instanceName + " failed: SQL Server authentication needs a user name." );
			}
			return instance;
		}

		public IList<string> GetDatabases()
		{
			return Directory.GetDirectories( Folder ).Select( Path.GetFileName ).OrderBy( name => name, StringComparer.OrdinalIgnoreCase ).ToList();
		}

		public bool Exists( string database )
		{
			return Directory.Exists( DatabaseFolder( database ) );
		}

		/// <summary>
		/// The folder of the database, where its files are unless files.txt names others.
		/// </summary>
		public string DatabaseFolder( string database )
		{
			return Path.Combine( Folder, database );
		}

		/// <summary>
		/// The paths of the database's files.
		/// </summary>
		public IList<string> GetFiles( string database )
		{
			string folder = DatabaseFolder( database );
			if ( !Directory.Exists( folder ) )
			{
				throw new InvalidOperationException( "Database " + database + " does not exist on instance " + Name + "." );
			}
			string list = Path.Combine( folder, FileList );
			return File.Exists( list )
				? File.ReadAllLines( list ).Where( line => line.Length > 0 ).ToList()
				: Directory.GetFiles( folder ).OrderBy( file => file, StringComparer.Ordinal ).ToList();
		}

		public static bool IsLogFile( string path )
		{
			return string.Equals( Path.GetExtension( path ), ".ldf", StringComparison.OrdinalIgnoreCase );
		}

		public int GetConnectionCount( string database )
		{
			string file = ConnectionsFile( database );
			return File.Exists( file ) ? File.ReadAllLines( file ).Count( line => line.Trim().Length > 0 ) : 0;
		}

		public void CloseConnections( string database )
		{
			File.Delete( ConnectionsFile( database ) );
		}

		/// <summary>
		/// Deletes the database and its files.
		/// </summary>
		public void Drop( string database )
		{
			foreach ( string file in GetFiles( database ) )
			{
				File.Delete( file );
			}
			Directory.Delete( DatabaseFolder( database ), true );
		}

		/// <summary>
		/// Makes the files, written already, the database of that name.
		/// </summary>
		public void Attach( string database, IList<string> files )
		{
			string folder = DatabaseFolder( database );
			Directory.CreateDirectory( folder );
			if ( files.Any( file => !string.Equals( Path.GetDirectoryName( Path.GetFullPath( file ) ), Path.GetFullPath( folder ), StringComparison.Ordinal ) ) )
			{
				File.WriteAllLines( Path.Combine( folder, FileList ), files.Select( Path.GetFullPath ) );
			}
		}

		private string ConnectionsFile( string database )
		{
			return DatabaseFolder( database ) + ".connections";
		}
	}
}
