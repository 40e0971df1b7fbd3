using System;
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
	public object A() { return item; }
}

/// <summary>
/// Tells why an item failed to copy.
/// </summary>
public class ErrorEventArgs : EventArgs
{
	private readonly Exception error;

	public ErrorEventArgs( Exception error )
	{
		this.error = error;
	}

	/// <summary>
	/// The error.
	/// </summary>
	public Exception A() { return error; }
}

/// <summary>
/// A queue of items that a copy job uploads to a target's storage.
/// </summary>
public interface ICopyJob : IDisposable
{
	/// <summary>
	/// Adds a handler called for each item copied.
	/// </summary>
	void A( EventHandler<ItemEventArgs> handler );

	/// <summary>
	/// Adds a handler called for each item that fails to copy.
	/// </summary>
	void A( CopyEventHandler handler );

	/// <summary>
	/// Queues an item to copy.
	/// </summary>
	void fG( BackupItem item );

	/// <summary>
	/// Tells the job that no more items follow.
	/// </summary>
	void fg();

	/// <summary>
	/// Waits until every queued item is copied or has failed.
	/// </summary>
	void l();
}

/// <summary>
/// Copies items to a target's storage and counts uploads and failures in its status.
/// </summary>
public class CopyJob : ICopyJob
{
	private EventHandler<ItemEventArgs> itemCopied;
	private CopyEventHandler itemFailed;

	public CopyJob( Guid planId, BackupStorage storage, CopyStatus status, bool flag )
	{
		throw new NotImplementedException();
	}

	void ICopyJob.A( EventHandler<ItemEventArgs> handler )
	{
		itemCopied += handler;
	}

	void ICopyJob.A( CopyEventHandler handler )
	{
		itemFailed += handler;
	}

	void ICopyJob.fG( BackupItem item )
	{
		throw new NotImplementedException();
	}

	void ICopyJob.fg()
	{
		throw new NotImplementedException();
	}

	void ICopyJob.l()
	{
		throw new NotImplementedException();
	}

	public void Dispose()
	{
		throw new NotImplementedException();
	}
}
