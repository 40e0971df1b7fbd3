using System;
using System.IO;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Utils;

/// <summary>
/// Runs through plan items and hands each item to copy to its handlers.
/// </summary>
public abstract class BackupRunner
{
	private readonly ICancelable cancelable;
	private EventHandler<EventArgs<BackupItem>> fileFound;

	protected BackupRunner( ICancelable cancelable )
	{
		this.cancelable = cancelable;
	}

	/// <summary>
	/// Raised for each path that cannot be read.
	/// </summary>
	public event EventHandler<ItemErrorEventArgs> ItemFailed;

	/// <summary>
	/// Adds a handler called for each item found to copy.
	/// </summary>
	public void AddFileFoundHandler( EventHandler<EventArgs<BackupItem>> handler )
	{
		fileFound += handler;
	}

	/// <summary>
	/// Runs through the items one after another and reports every item to copy; returns when done
	/// or canceled.
	/// </summary>
	public void RunItems( PlanItems items )
	{
		foreach ( PlanItem item in items )
		{
			if ( cancelable.IsCanceled )
			{
				return;
			}
			Run( item );
		}
	}

	protected abstract void Run( PlanItem item );

	protected void Report( BackupItem item )
	{
		fileFound?.Invoke( this, new EventArgs<BackupItem>( item ) );
	}

	protected void ReportError( string path, Exception error )
	{
		Log.Error( path + ": " + error.Message );
		ItemFailed?.Invoke( this, new ItemErrorEventArgs( new BackupItem( path, 0 ), error ) );
	}
}

/// <summary>
/// The backup run of plan items: the scanner walks each item and reports the files to upload.
/// </summary>
public class ParallelBackupRunner : BackupRunner
{
	private readonly BackupScanner scanner;

	public ParallelBackupRunner( IBackupFileSettings settings, BackupTarget target, BackupScanner scanner, Guid planId,
		bool flag, ICancelable cancelable, IStatusSink sourceSink, IStatusSink destinationSink ) : base( cancelable )
	{
		this.scanner = scanner;
	}

	protected override void Run( PlanItem item )
	{
		scanner.Scan( item, Report, ReportError );
	}
}

/// <summary>
/// A run that copies the stored objects of plan items (<see cref="PlanItemMigration"/>, found by their
/// history records) from the source's storage to the destination's, as they are, under the
/// destination's prefix; objects the destination already holds are skipped and counted.
/// </summary>
public class PlanCopyTask : BackupRunner
{
	private readonly BackupStorage source;
	private readonly BackupStorage destination;
	private readonly CopyStatus status;

	public PlanCopyTask( BaseConnection destination, string name, IBackupFileSettings settings, BackupTarget source,
		IStatusSink sourceSink, IStatusSink destinationSink, Guid planId, ICancelable cancelable, CopyStatus status,
		PlanItems items, bool sourceCompressed, bool sourceEncrypted ) : base( cancelable )
	{
		this.source = source.GetStorage();
		this.destination = new BackupStorage( destination );
		this.status = status;
	}

	protected override void Run( PlanItem item )
	{
		var migration = (PlanItemMigration)item;
		FileVersion version = source.History.GetFileVersion( migration.IdFileVersion );
		string sourceKey = version != null ? version.StorageKey : migration.File.Path.TrimStart( '/' );
		string destinationKey = sourceKey.StartsWith( source.Prefix, StringComparison.Ordinal )
			? destination.Prefix + sourceKey.Substring( source.Prefix.Length )
			: destination.Prefix + sourceKey;
		if ( destination.Storage.Exists( destinationKey ) )
		{
			status.ExistingFilesSkipCount++;
			return;
		}
		Report( new StoredObjectCopyItem( migration, sourceKey, destination, destinationKey ) );
	}
}

/// <summary>
/// A stored object that a copy job copies as it is to another storage, recording it there.
/// </summary>
public class StoredObjectCopyItem : CopyItem
{
	private readonly PlanItemMigration migration;
	private readonly string sourceKey;
	private readonly BackupStorage destination;
	private readonly string destinationKey;

	public StoredObjectCopyItem( PlanItemMigration migration, string sourceKey, BackupStorage destination, string destinationKey )
		: base( migration.HistoryPath, migration.File.Size )
	{
		this.migration = migration;
		this.sourceKey = sourceKey;
		this.destination = destination;
		this.destinationKey = destinationKey;
	}

	public override long Copy( BackupStorage storage, Guid planId )
	{
		using ( Stream stored = storage.Storage.OpenRead( sourceKey ) )
		{
			destination.Storage.Write( destinationKey, stored );
		}
		FileVersion version = storage.History.GetFileVersion( migration.IdFileVersion ) ?? new FileVersion
		{
			HistoryPath = migration.HistoryPath,
			ModifyDateUTC = migration.ModifiedDateTimeUTC,
			OriginalSize = migration.FileSize
		};
		version.StorageKey = destinationKey;
		version.CompressedSize = destination.Storage.GetSize( destinationKey );
		destination.History.AddFileVersion( destination.DestinationId, planId, version );
		return version.CompressedSize;
	}
}
