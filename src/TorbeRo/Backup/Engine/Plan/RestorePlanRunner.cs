using System;
using System.Collections.Generic;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.DBUtils;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Status.Error;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// The run of a file restore plan, as <see cref="PlanRunner"/> starts it: the plan's items are
	/// looked up in its account's storage (under RestoreSourcePrefix as the backup folder, when set)
	/// and restored by a <see cref="RestoreJob"/>, each file recorded in history and the plan's log.
	/// SkipExistingFiles keeps existing files; else OnlyNewFiles replaces only older ones; else they
	/// are replaced. Files deleted from their source are restored only with RestoreDeletedFiles, and
	/// LimitRestore holds the restore to the engine's bandwidth limit. A plan to purge is deleted when
	/// its run ends.
	/// </summary>
	internal static class RestorePlanRunner
	{
		public static void Run( RestorePlan plan, PlanStatus status, ICancelable run )
		{
			BaseConnection account = SourceAccount( plan );
			var session = new BackupSession( account, true, false );
			DatabaseUtil history = session.GetStorage().History;
			var errors = new List<string>();
			Action<string, string> record = ( path, error ) =>
			{
				history.AddHistoryRecord( plan.ID, OperationTypes.Restore, path, error );
				PlanRunner.WriteLog( plan, ( error == null ? "Restored " : "Failed " ) + path + ( error == null ? string.Empty : ": " + error ) );
				if ( error != null )
				{
					errors.Add( path + ": " + error );
				}
			};
			int missing = 0;
			using ( var job = new RestoreJob { Cancelable = run } )
			{
				foreach ( PlanItem item in plan.Items )
				{
					FileItem file = session.FindFile( item.Path );
					FolderItem folder = file == null ? session.GetFolder( item.Path ) : null;
					if ( file != null )
					{
						job.AddFiles( new[] { file } );
					}
					else if ( folder != null )
					{
						job.AddFolders( new[] { folder } );
					}
					else
					{
						missing++;
						record( item.Path, "Storage holds no file or folder of this path." );
					}
				}
				job.SetOverwrite( !plan.SkipExistingFiles && !plan.OnlyNewFiles );
				job.SetOnlyNewFiles( !plan.SkipExistingFiles && plan.OnlyNewFiles );
				job.SetDecryptionPassword( plan.EncryptionPassword );
				job.SetRestoreNtfsPermissions( plan.RestoreNTFSPermissions );
				job.SetRestoreToOriginalLocation( plan.RestoreToOriginalLocation );
				job.SetDestination( plan.Destination );
				job.SetPointInTime( plan.RestoreType == RestoreType.CustomPoint ? plan.PointInTime : DateTime.MaxValue );
				job.SetRestoreDeletedFiles( plan.RestoreDeletedFiles );
				job.SetLimitRestore( plan.LimitRestore );
				job.FileRestored = ( file, target ) => record( target, null );
				job.AddItemFailedHandler( ( sender, e ) => record( e.GetItem().GetPath(), e.GetError().Message ) );
				job.Run();
				CopyStatus result = job.GetStatus();
				status.UploadedFileCount = result.UploadedFileCount;
				status.FailedFileCount = result.FailedFileCount + missing;
				status.ExistingFilesSkipCount = result.ExistingFilesSkipCount;
				status.DataSize = result.DataSize;
				status.Speed = result.Speed;
			}
			if ( errors.Count > 0 )
			{
				status.Error = new BaseError( string.Join( Environment.NewLine, errors ) );
			}
		}

		/// <summary>
		/// A copy of the plan's account that reads the backup folder RestoreSourcePrefix, when set.
		/// </summary>
		internal static BaseConnection SourceAccount( BaseRestorePlan plan )
		{
			BaseConnection account = plan.GetActualConnection();
			if ( account == null )
			{
				throw new InvalidOperationException( "The plan's account no longer exists." );
			}
			account = account.Clone();
			if ( !string.IsNullOrEmpty( plan.RestoreSourcePrefix ) )
			{
				account.BackupPath = plan.RestoreSourcePrefix;
			}
			return account;
		}
	}
}
