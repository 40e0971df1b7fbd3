using System;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// A folder in an account's storage.
	/// </summary>
	public class FolderItem : DeletableItem
	{
		public FolderItem( BackupTarget target, string path ) : base( target, path, 0 )
		{
		}

		/// <summary>
		/// The files directly in the folder.
		/// </summary>
		public FileItem[] GetFiles()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The folders directly in the folder.
		/// </summary>
		public FolderItem[] GetSubfolders()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Same as <see cref="GetSubfolders"/>.
		/// </summary>
		public FolderItem[] GetFolders() { return GetSubfolders(); }
	}
}
