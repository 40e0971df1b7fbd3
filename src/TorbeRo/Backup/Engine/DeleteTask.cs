using System;
using System.Collections.Generic;
using TorbeRo.Backup.Engine.Cloud.Connection;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Deletes items from a target's storage in the background and reports each deletion.
	/// </summary>
	public class DeleteTask : IDisposable
	{
		public DeleteTask( BackupTarget target )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Raised for each item deleted, or once with a <see cref="DeleteOperationResult"/> for a batch.
		/// </summary>
		public event EventHandler<DeleteEventArgs> NotifyProgressChanged;

		public void AddDeletedHandler( EventHandler<DeleteEventArgs> handler )
		{
			NotifyProgressChanged += handler;
		}

		/// <summary>
		/// Starts deleting the versions from the account's storage.
		/// </summary>
		public void Start( BaseConnection connection, List<BackupVersion> versions )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Starts deleting the items.
		/// </summary>
		public void CreateCommands( List<BackupItem> items )
		{
			throw new NotImplementedException();
		}

		public bool IsRunning()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The error that stopped the task, or null.
		/// </summary>
		public Exception GetException()
		{
			throw new NotImplementedException();
		}

		public void Dispose()
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Tells which item a delete task has deleted.
	/// </summary>
	public class DeleteEventArgs : EventArgs
	{
		private readonly BackupItem item;

		public DeleteEventArgs( BackupItem item )
		{
			this.item = item;
		}

		public BackupItem GetItem() { return item; }

		/// <summary>
		/// Same as <see cref="GetItem"/>.
		/// </summary>
		public BackupItem LogInfo { get { return item; } }
	}

	/// <summary>
	/// The outcome of deleting a batch: one entry per item, a <see cref="FileDeleteResult"/> for
	/// each one deleted.
	/// </summary>
	public class DeleteOperationResult : BackupItem
	{
		private readonly List<BackupItem> items;

		public DeleteOperationResult( string path, IEnumerable<BackupItem> items ) : base( path, 0 )
		{
			this.items = new List<BackupItem>( items );
		}

		public IEnumerable<BackupItem> GetItems() { return items; }
	}

	/// <summary>
	/// A file that was deleted.
	/// </summary>
	public class FileDeleteResult : BackupItem
	{
		public FileDeleteResult( string path, long size ) : base( path, size )
		{
		}
	}
}
