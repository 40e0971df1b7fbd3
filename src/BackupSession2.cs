using System;
using TorbeRo.Backup.Engine.Plan;

/// <summary>
/// Receives what a scan or copy reports as it goes.
/// </summary>
public interface IStatusSink
{
}

/// <summary>
/// Scans plan items with a run's backup settings and reports each file that qualifies for upload.
/// </summary>
public class BackupSession2 : IStatusSink
{
	public BackupSession2( IBackupFileSettings settings, BackupTarget target, Guid planId, ICancelable cancelable )
	{
		throw new NotImplementedException();
	}
}

/// <summary>
/// The scan of a plan copy's destination.
/// </summary>
public class FolderBackupTask : BackupSession2
{
	public FolderBackupTask( IBackupFileSettings settings, BackupTarget target, Guid planId, ICancelable cancelable )
		: base( settings, target, planId, cancelable )
	{
	}
}
