using System.Collections.Generic;
using System.Linq;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// A folder in an account's storage: the objects under a key prefix, or a set of files found.
	/// </summary>
	public class FolderItem : DeletableItem
	{
		private readonly string keyPrefix;
		private readonly FileItem[] files;

		/// <summary>
		/// The folder of the objects under the key prefix ('' or ending with '/'), shown as the path.
		/// </summary>
		public FolderItem( BackupTarget target, string path, string keyPrefix ) : base( target, path, 0 )
		{
			this.keyPrefix = keyPrefix;
		}

		/// <summary>
		/// A folder that holds the files given and no subfolders.
		/// </summary>
		public FolderItem( BackupTarget target, string path, IEnumerable<FileItem> files ) : base( target, path, 0 )
		{
			this.files = files.ToArray();
		}

		/// <summary>
		/// The files directly in the folder, by name.
		/// </summary>
		public FileItem[] GetFiles()
		{
			if ( files != null )
			{
				return files;
			}
			BackupStorage storage = GetTarget().GetStorage();
			// A simple backup's plain copy (an object right under the prefix) is a file with one version.
			return storage.ListParts( keyPrefix )
				.Where( parts => parts.Length == 1 || parts.Length == 2 && BackupStorage.IsVersionName( parts[ 1 ] ) )
				.GroupBy( parts => parts[ 0 ] )
				.OrderBy( group => group.Key, System.StringComparer.Ordinal )
				.Select( group => new FileItem( GetTarget(), Join( group.Key ),
					group.Select( parts => storage.ReadVersion( GetTarget(), Join( group.Key ), keyPrefix + string.Join( "/", parts ) ) ).ToList() ) )
				.ToArray();
		}

		/// <summary>
		/// The folders directly in the folder, by name.
		/// </summary>
		public FolderItem[] GetSubfolders()
		{
			if ( files != null )
			{
				return new FolderItem[ 0 ];
			}
			return GetTarget().GetStorage().ListParts( keyPrefix )
				.Where( parts => parts.Length > 2 || parts.Length == 2 && !BackupStorage.IsVersionName( parts[ 1 ] ) )
				.Select( parts => parts[ 0 ] )
				.Distinct()
				.OrderBy( name => name, System.StringComparer.Ordinal )
				.Select( name => new FolderItem( GetTarget(), Join( name ), keyPrefix + name + "/" ) )
				.ToArray();
		}

		/// <summary>
		/// Same as <see cref="GetSubfolders"/>.
		/// </summary>
		public FolderItem[] GetFolders() { return GetSubfolders(); }

		private string Join( string name )
		{
			string path = GetPath();
			return path.Length == 0 || path.EndsWith( "/" ) || path.EndsWith( "\\" ) ? path + name : path + "/" + name;
		}
	}
}
