using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TorbeRo.Backup.Engine.Cloud.Connection;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Deletes items from a target's storage on a thread of its own and reports the deletions.
	/// </summary>
	public class DeleteTask : IDisposable
	{
		private readonly BackupTarget target;
		private Thread worker;
		private Exception exception;

		public DeleteTask( BackupTarget target )
		{
			this.target = target;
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
		/// Starts deleting the versions from the account's storage and history; when done, raises one
		/// <see cref="DeleteOperationResult"/> with a <see cref="FileDeleteResult"/> for each version
		/// deleted (its storage path) and a plain item for each that could not be.
		/// </summary>
		public void Start( BaseConnection connection, List<BackupVersion> versions )
		{
			worker = new Thread( () =>
			{
				try
				{
					BackupStorage storage = target.GetStorage();
					var results = new List<BackupItem>();
					foreach ( BackupVersion version in versions )
					{
						try
						{
							storage.Storage.Delete( version.StorageKey );
							storage.History.DeleteFileVersion( storage.DestinationId, version.StorageKey );
							results.Add( new FileDeleteResult( "/" + version.StorageKey, version.CompressedSize ) );
						}
						catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException )
						{
							Log.Error( "Deleting " + version.StorageKey + " failed.", e );
							results.Add( new BackupItem( "/" + version.StorageKey, version.CompressedSize ) );
						}
					}
					NotifyProgressChanged?.Invoke( this, new DeleteEventArgs( new DeleteOperationResult( connection.BackupPrefix, results ) ) );
				}
				catch ( Exception e )
				{
					Log.Error( "The delete task failed.", e );
					exception = e;
				}
			} ) { Name = "Delete task" };
			worker.Start();
		}

		/// <summary>
		/// Starts deleting the items: the versions among them, and every version of the files.
		/// </summary>
		public void CreateCommands( List<BackupItem> items )
		{
			var versions = new List<BackupVersion>( items.OfType<BackupVersion>() );
			versions.AddRange( items.OfType<FileItem>().SelectMany( file => file.GetVersions() ) );
			Start( target.Connection, versions );
		}

		public bool IsRunning()
		{
			return worker != null && worker.IsAlive;
		}

		/// <summary>
		/// The error that stopped the task, or null.
		/// </summary>
		public Exception GetException()
		{
			return exception;
		}

		/// <summary>
		/// Waits for the task to end.
		/// </summary>
		public void Dispose()
		{
			worker?.Join();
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
