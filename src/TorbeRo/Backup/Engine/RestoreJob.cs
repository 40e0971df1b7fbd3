using System;
using System.Collections.Generic;
using TorbeRo.Backup.Engine.Status;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Restores stored files and folders to this computer.
	/// </summary>
	public class RestoreJob : IDisposable
	{
		private readonly List<FolderItem> folders = new List<FolderItem>();
		private readonly List<FileItem> files = new List<FileItem>();
		private readonly CopyStatus status = new CopyStatus();
		private EventHandler<ItemErrorEventArgs> itemFailed;
		private bool overwrite;
		private bool onlyNewFiles;
		private string decryptionPassword;
		private bool restoreNtfsPermissions;
		private bool restoreToOriginalLocation;
		private string destination;
		private DateTime pointInTime;

		public void AddFolders( IEnumerable<FolderItem> items ) { folders.AddRange( items ); }

		public void AddFiles( IEnumerable<FileItem> items ) { files.AddRange( items ); }

		/// <summary>
		/// Adds a handler called for each item that fails to restore.
		/// </summary>
		public void AddItemFailedHandler( EventHandler<ItemErrorEventArgs> handler ) { itemFailed += handler; }

		/// <summary>
		/// Whether files that exist at the destination are replaced.
		/// </summary>
		public void SetOverwrite( bool value ) { overwrite = value; }

		public bool GetOverwrite() { return overwrite; }

		/// <summary>
		/// Whether only files newer than those at the destination are restored.
		/// </summary>
		public void SetOnlyNewFiles( bool value ) { onlyNewFiles = value; }

		public void SetDecryptionPassword( string value ) { decryptionPassword = value; }

		public void SetRestoreNtfsPermissions( bool value ) { restoreNtfsPermissions = value; }

		public bool GetRestoreNtfsPermissions() { return restoreNtfsPermissions; }

		public void SetRestoreToOriginalLocation( bool value ) { restoreToOriginalLocation = value; }

		/// <summary>
		/// The folder restored into when not restoring to the original location.
		/// </summary>
		public void SetDestination( string value ) { destination = value; }

		public string GetDestination() { return destination; }

		/// <summary>
		/// Restores the versions that were latest at this time; DateTime.MaxValue means the latest.
		/// </summary>
		public void SetPointInTime( DateTime value ) { pointInTime = value; }

		/// <summary>
		/// Restores the added files and folders, counting the results in <see cref="GetStatus"/>.
		/// </summary>
		public void Run()
		{
			throw new NotImplementedException();
		}

		public CopyStatus GetStatus() { return status; }

		public void Dispose()
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Tells which item failed and why.
	/// </summary>
	public class ItemErrorEventArgs : EventArgs
	{
		private readonly BackupItem item;
		private readonly Exception error;

		public ItemErrorEventArgs( BackupItem item, Exception error )
		{
			this.item = item;
			this.error = error;
		}

		public BackupItem GetItem() { return item; }

		public Exception GetError() { return error; }
	}
}
