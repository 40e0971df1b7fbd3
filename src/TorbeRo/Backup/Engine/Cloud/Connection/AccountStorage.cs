using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// An account's storage as the engine uses it: files kept under '/'-separated keys.
	/// </summary>
	public interface IAccountStorage
	{
		bool Exists( string key );

		void Write( string key, Stream data );

		Stream OpenRead( string key );

		void Delete( string key );

		/// <summary>
		/// Every key that starts with the prefix, in ordinal order.
		/// </summary>
		IList<string> List( string prefix );

		long GetSize( string key );
	}

	/// <summary>
	/// Keeps the keys as files under a folder.
	/// </summary>
	public class FolderStorage : IAccountStorage
	{
		private readonly string root;

		public FolderStorage( string root )
		{
			this.root = Path.GetFullPath( root );
		}

		public string Root { get { return root; } }

		private string FileOf( string key )
		{
			return Path.Combine( root, key.Replace( '/', Path.DirectorySeparatorChar ) );
		}

		public bool Exists( string key )
		{
			return File.Exists( FileOf( key ) );
		}

		public void Write( string key, Stream data )
		{
			var file = FileOf( key );
			Directory.CreateDirectory( Path.GetDirectoryName( file ) );
			using ( var target = File.Create( file ) )
				data.CopyTo( target );
		}

		public Stream OpenRead( string key )
		{
			return File.OpenRead( FileOf( key ) );
		}

		public void Delete( string key )
		{
			File.Delete( FileOf( key ) );
		}

		public IList<string> List( string prefix )
		{
			if ( !Directory.Exists( root ) )
				return new List<string>();
			return Directory.GetFiles( root, "*", SearchOption.AllDirectories )
				.Select( f => f.Substring( root.Length ).TrimStart( Path.DirectorySeparatorChar ).Replace( Path.DirectorySeparatorChar, '/' ) )
				.Where( k => k.StartsWith( prefix ?? string.Empty, System.StringComparison.Ordinal ) )
				.OrderBy( k => k, System.StringComparer.Ordinal )
				.ToList();
		}

		public long GetSize( string key )
		{
			return new FileInfo( FileOf( key ) ).Length;
		}
	}

	/// <summary>
	/// The storage service of an account whose storage is an <see cref="IAccountStorage"/>: its files
	/// are named by their storage paths, a key with a leading '/'.
	/// </summary>
	public class AccountStorageServer : IStorageServer
	{
		private readonly StorageFeatures features = new StorageFeatures();

		public StorageFeatures GetFeatures()
		{
			return features;
		}

		/// <summary>
		/// The stored file at the storage path; its size is set by the caller.
		/// </summary>
		public TorbeRo.Base.StreamImpl.FileSource GetFile( string path, bool create )
		{
			return new TorbeRo.Base.StreamImpl.FileSource( path );
		}
	}
}
