// Stand-in for the cloud object storage of every account type but FileSystem: each bucket (or
// container, vault) is a folder under a root folder on this machine, which the engine setting
// CloudStorageRoot points at. A bucket exists when its folder does; the stand-in gives each bucket
// an ID on first request (kept in the root's bucket-ids.txt) and has one region, "local".
using System;
using System.IO;
using System.Linq;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	public static class CloudStorage
	{
		/// <summary>
		/// The stand-in's only region.
		/// </summary>
		public const string Region = "local";

		/// <summary>
		/// The folder that holds the buckets.
		/// </summary>
		public static string Root
		{
			get
			{
				var root = EngineSettings.Instance.CloudStorageRoot;
				return string.IsNullOrEmpty( root ) ? Path.Combine( EngineSettings.DefaultSettingsFolder, "CloudStorage" ) : root;
			}
		}

		private static string IdFile { get { return Path.Combine( Root, "bucket-ids.txt" ); } }

		/// <summary>
		/// The storage of the account's bucket.
		/// </summary>
		public static IAccountStorage Open( BaseConnection account )
		{
			return new FolderStorage( Path.Combine( Root, account.Bucket ?? string.Empty ) );
		}

		public static bool BucketExists( string bucket )
		{
			return !string.IsNullOrEmpty( bucket ) && Directory.Exists( Path.Combine( Root, bucket ) );
		}

		public static void CreateBucket( string bucket )
		{
			Directory.CreateDirectory( Path.Combine( Root, bucket ) );
		}

		/// <summary>
		/// The ID of the named bucket; fails when there is no such bucket.
		/// </summary>
		public static string GetBucketId( string bucket )
		{
			CheckBucket( bucket );
			var line = ReadIds().FirstOrDefault( l => l[ 1 ] == bucket );
			if ( line != null )
				return line[ 0 ];
			var id = Guid.NewGuid().ToString( "N" );
			File.AppendAllText( IdFile, id + "\t" + bucket + Environment.NewLine );
			return id;
		}

		/// <summary>
		/// The name of the bucket with the ID; fails when no bucket has it.
		/// </summary>
		public static string GetBucketName( string id )
		{
			var line = ReadIds().FirstOrDefault( l => l[ 0 ] == id && BucketExists( l[ 1 ] ) );
			if ( line == null )
				throw new InvalidOperationException( string.Format( "No bucket has the ID '{0}'.", id ) );
			return line[ 1 ];
		}

		/// <summary>
		/// The region the named bucket is in; fails when there is no such bucket.
		/// </summary>
		public static string GetRegion( string bucket )
		{
			CheckBucket( bucket );
			return Region;
		}

		private static void CheckBucket( string bucket )
		{
			if ( !BucketExists( bucket ) )
				throw new InvalidOperationException( string.Format( "The bucket '{0}' does not exist.", bucket ) );
		}

		private static string[][] ReadIds()
		{
			if ( !File.Exists( IdFile ) )
				return new string[ 0 ][];
			return File.ReadAllLines( IdFile ).Select( l => l.Split( '\t' ) ).Where( l => l.Length == 2 ).ToArray();
		}
	}
}
