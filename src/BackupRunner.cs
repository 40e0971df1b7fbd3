using System;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Utils;

/// <summary>
/// Runs a scan of plan items and hands each file to upload to its handlers.
/// </summary>
public abstract class BackupRunner
{
	private EventHandler<EventArgs<BackupItem>> fileFound;

	/// <summary>
	/// Adds a handler called for each file the scan finds to upload.
	/// </summary>
	public void A( EventHandler<EventArgs<BackupItem>> handler )
	{
		fileFound += handler;
	}

	/// <summary>
	/// Scans the items and reports every file to upload; returns when the scan is done.
	/// </summary>
	public void A( PlanItems items )
	{
		throw new NotImplementedException();
	}
}

/// <summary>
/// A backup run that scans several items at once.
/// </summary>
public class ParallelBackupRunner : BackupRunner
{
	public ParallelBackupRunner( IBackupFileSettings settings, BackupTarget target, BackupSession2 scanner, Guid planId,
		bool flag, ICancelable cancelable, IStatusSink sourceSink, IStatusSink destinationSink )
	{
		throw new NotImplementedException();
	}
}

/// <summary>
/// A run that copies the stored objects of a plan from one account path to another, as they are.
/// </summary>
public class PlanCopyTask : BackupRunner
{
	public PlanCopyTask( BaseConnection destination, string name, IBackupFileSettings settings, BackupTarget source,
		IStatusSink sourceSink, IStatusSink destinationSink, Guid planId, ICancelable cancelable, CopyStatus status,
		PlanItems items, bool sourceCompressed, bool sourceEncrypted )
	{
		throw new NotImplementedException();
	}
}
