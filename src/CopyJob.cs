using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using TorbeRo.Backup.Engine.Status;

/// <summary>
/// Called when an item fails to copy.
/// </summary>
public delegate void CopyEventHandler( object sender, ErrorEventArgs e );

/// <summary>
/// Tells which item a copy job has copied.
/// </summary>
public class ItemEventArgs : EventArgs
{
	private readonly object item;

	public ItemEventArgs( object item )
	{
		this.item = item;
	}

	/// <summary>
	/// The item copied.
	/// </summary>
	public object GetItem() { return item; }
}

/// <summary>
/// Tells why an item failed to copy.
/// </summary>
public class ErrorEventArgs : EventArgs
{
	private readonly Exception error;
	private readonly BackupItem item;

	public ErrorEventArgs( Exception error )
	{
		this.error = error;
	}

	public ErrorEventArgs( Exception error, BackupItem item ) : this( error )
	{
		this.item = item;
	}

	/// <summary>
	/// The error.
	/// </summary>
	public Exception GetError() { return error; }

	/// <summary>
	/// The item that failed; null when not told.
	/// </summary>
	public BackupItem GetItem() { return item; }
}

/// <summary>
/// An item a copy job copies: a local file to upload or a stored object to copy.
/// </summary>
public abstract class CopyItem : BackupItem
{
	protected CopyItem( string path, long size ) : base( path, size )
	{
	}

	/// <summary>
	/// Copies the item with the job's storage and records it in history for the plan; returns the
	/// bytes written.
	/// </summary>
	public abstract long Copy( BackupStorage storage, Guid planId );
}

/// <summary>
/// A queue of items that a copy job uploads to a target's storage.
/// </summary>
public interface ICopyJob : IDisposable
{
	/// <summary>
	/// Adds a handler called for each item copied.
	/// </summary>
	void AddItemCopiedHandler( EventHandler<ItemEventArgs> handler );

	/// <summary>
	/// Adds a handler called for each item that fails to copy.
	/// </summary>
	void AddItemFailedHandler( CopyEventHandler handler );

	/// <summary>
	/// Queues an item to copy.
	/// </summary>
	void Enqueue( BackupItem item );

	/// <summary>
	/// Tells the job that no more items follow.
	/// </summary>
	void CompleteAdding();

	/// <summary>
	/// Waits until every queued item is copied or has failed.
	/// </summary>
	void WaitForCompletion();
}

/// <summary>
/// Copies items with a target's storage, one after another on a thread of its own, and counts
/// copies, failures, bytes and time in its status.
/// </summary>
public class CopyJob : ICopyJob
{
	private readonly Guid planId;
	private readonly BackupStorage storage;
	private readonly CopyStatus status;
	private readonly BlockingCollection<BackupItem> queue = new BlockingCollection<BackupItem>();
	private readonly Stopwatch watch = Stopwatch.StartNew();
	private readonly Thread worker;
	private EventHandler<ItemEventArgs> itemCopied;
	private CopyEventHandler itemFailed;
	private bool disposed;

	/// <summary>
	/// A job that records what it copies for the plan (Guid.Empty for none); flag is not used.
	/// </summary>
	public CopyJob( Guid planId, BackupStorage storage, CopyStatus status, bool flag )
	{
		this.planId = planId;
		this.storage = storage;
		this.status = status;
		worker = new Thread( Work ) { IsBackground = true, Name = "Copy job" };
		worker.Start();
	}

	/// <summary>
	/// When set and canceled, the items still queued are dropped uncopied.
	/// </summary>
	public ICancelable Cancelable { get; set; }

	void ICopyJob.AddItemCopiedHandler( EventHandler<ItemEventArgs> handler )
	{
		itemCopied += handler;
	}

	void ICopyJob.AddItemFailedHandler( CopyEventHandler handler )
	{
		itemFailed += handler;
	}

	void ICopyJob.Enqueue( BackupItem item )
	{
		queue.Add( item );
	}

	void ICopyJob.CompleteAdding()
	{
		queue.CompleteAdding();
	}

	void ICopyJob.WaitForCompletion()
	{
		worker.Join();
	}

	private void Work()
	{
		foreach ( BackupItem item in queue.GetConsumingEnumerable() )
		{
			if ( Cancelable != null && Cancelable.IsCanceled )
			{
				continue;
			}
			Exception error = null;
			try
			{
				var copyItem = item as CopyItem;
				if ( copyItem == null )
				{
					throw new InvalidOperationException( "A copy job cannot copy " + item.GetPath() + "." );
				}
				status.DataSize += copyItem.Copy( storage, planId );
				status.UploadedFileCount++;
			}
			catch ( Exception e )
			{
				Log.Error( "Copy of " + item.GetPath() + " failed.", e );
				status.FailedFileCount++;
				error = e;
			}
			status.ElapsedTime = watch.Elapsed;
			status.Speed = (long)( status.DataSize / Math.Max( watch.Elapsed.TotalSeconds, 0.001 ) );
			if ( error == null )
			{
				itemCopied?.Invoke( this, new ItemEventArgs( item ) );
			}
			else
			{
				itemFailed?.Invoke( this, new ErrorEventArgs( error, item ) );
			}
		}
		status.ElapsedTime = watch.Elapsed;
	}

	public void Dispose()
	{
		if ( disposed )
		{
			return;
		}
		disposed = true;
		if ( !queue.IsAddingCompleted )
		{
			queue.CompleteAdding();
		}
		worker.Join();
		queue.Dispose();
	}
}
