using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.DBUtils;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Status.Error;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// Runs plans in this process, each on a foreground thread of its own (so the process ends only
	/// when the run does), keeping the plan's status saved beside it and writing its log file.
	/// A stop asked by another process is a file beside the status, which the run polls.
	/// BasePlan.Start's silent and Stop's force change nothing here.
	/// </summary>
	public static class PlanRunner
	{
		private static readonly Dictionary<Guid, PlanRun> runs = new Dictionary<Guid, PlanRun>();
		private static readonly object logLock = new object();

		/// <summary>
		/// Starts a run of the plan unless one runs in this process; its status is set and saved as
		/// running before this returns, and statusChanged hears of each later change.
		/// </summary>
		public static void Start( BasePlan plan, bool forceFull, Action<PlanStatus> statusChanged )
		{
			lock ( runs )
			{
				PlanRun running;
				if ( runs.TryGetValue( plan.ID, out running ) && running.Thread.IsAlive )
				{
					WriteLog( plan, "The plan is running already." );
					return;
				}
				File.Delete( StopFile( plan.ID ) );
				var status = new PlanStatus( plan.ID );
				status.SaveAlways( ExecutionStatus.Running );
				plan.Status = status;
				statusChanged( status );
				var run = new PlanRun( plan.ID );
				run.Thread = new Thread( () => Execute( plan, status, forceFull, run, statusChanged ) ) { IsBackground = false, Name = "Plan " + plan.ID };
				runs[ plan.ID ] = run;
				run.Thread.Start();
			}
		}

		/// <summary>
		/// Waits for the plan's run in this process to end, if there is one.
		/// </summary>
		public static void Wait( Guid planId )
		{
			PlanRun run;
			lock ( runs )
			{
				runs.TryGetValue( planId, out run );
			}
			run?.Thread.Join();
		}

		/// <summary>
		/// Asks the plan's run to stop after the file it is at: the run in this process, or else one
		/// that the saved status shows running.
		/// </summary>
		public static void Stop( Guid planId )
		{
			lock ( runs )
			{
				PlanRun run;
				if ( runs.TryGetValue( planId, out run ) && run.Thread.IsAlive )
				{
					run.Cancel();
					return;
				}
			}
			PlanStatus saved = PlanStatus.Load( planId );
			if ( saved != null && saved.IsRunning )
			{
				File.WriteAllText( StopFile( planId ), DateTime.UtcNow.ToString( "o" ) );
			}
		}

		private static string StopFile( Guid planId )
		{
			return PlanStatus.GetFileName( planId ) + ".stop";
		}

		private static void Execute( BasePlan plan, PlanStatus status, bool forceFull, PlanRun run, Action<PlanStatus> statusChanged )
		{
			Stopwatch watch = Stopwatch.StartNew();
			WriteLog( plan, "Run of plan " + plan.Name + " started." );
			try
			{
				var filePlan = plan as Plan;
				RunPreAction( plan );
				if ( plan is RestorePlan ) RestorePlanRunner.Run( (RestorePlan)plan, status, run );
				else if ( plan is BackupDatabasePlan || plan is RestoreDatabasePlan ) DatabasePlanRunner.Run( plan, status, run );
				else if ( plan is BackupDiskImagePlan ) DiskImagePlanRun.Run( (BackupDiskImagePlan)plan, status, forceFull, run );
				else if ( plan is RestoreDiskImagePlanBase ) DiskImageRestoreRun.Run( (RestoreDiskImagePlanBase)plan, status, run );
				else if ( filePlan == null )
				{
					throw new NotSupportedException( "This program has no engine for a " + plan.GetType().Name + "." );
				}
				else RunFileBackup( filePlan, status, forceFull, run, statusChanged );
			}
			catch ( Exception e )
			{
				Log.Error( "Run of plan " + plan.Name + " failed.", e );
				status.Error = new BaseError( e.Message );
			}
			if ( status.Error == null && run.IsCanceled )
			{
				status.Error = new BaseError( "The run was stopped." );
			}
			RunPostAction( plan, status );
			status.ElapsedTime = watch.Elapsed;
			status.Description = string.Format( plan is BaseRestorePlan ? "{0} files restored, {1} failed, {2} skipped." : "{0} files backed up, {1} failed, {2} skipped.", status.UploadedFileCount, status.FailedFileCount, status.ExistingFilesSkipCount );
			status.SaveAlways( status.Error == null ? ExecutionStatus.Idle : ExecutionStatus.Failed );
			File.Delete( StopFile( plan.ID ) );
			WriteLog( plan, status.Description + ( status.Error == null ? string.Empty : " " + status.Error.Message ) );
			Notify( plan, status );
			if ( plan is BaseRestorePlan && ( (BaseRestorePlan)plan ).DeletePlan == DeletePlan.Purge )
			{
				PlanManager.DeleteBackupPlan( plan );
			}
			statusChanged( status );
		}

		/// <summary>
		/// Runs the plan's pre action; when it fails and the plan says to stop then, the run ends
		/// with that error.
		/// </summary>
		private static void RunPreAction( BasePlan plan )
		{
			BackupActionPre pre = plan.Actions == null ? null : plan.Actions.Pre;
			if ( pre == null || !pre.Enabled )
				return;
			string error = RunAction( plan, pre.FullCommandLine, pre.Timeout );
			if ( error != null && pre.TerminateOnFailure )
				throw new InvalidOperationException( "The pre action failed: " + error );
		}

		private static void RunPostAction( BasePlan plan, PlanStatus status )
		{
			BackupActionPost post = plan.Actions == null ? null : plan.Actions.Post;
			if ( post == null || !post.Enabled || ( status.Error != null && !post.RunOnBackupFailure ) )
				return;
			string error = RunAction( plan, post.FullCommandLine, post.Timeout );
			if ( error != null && status.Error == null )
				status.Error = new BaseError( "The post action failed: " + error );
		}

		/// <summary>
		/// Runs a command line with the system's shell, written to the plan's log; the error, or null
		/// when it ended with exit code 0 within the timeout (seconds; 0 waits as long as it takes).
		/// </summary>
		private static string RunAction( BasePlan plan, string commandLine, int timeout )
		{
			WriteLog( plan, "Running " + commandLine );
			bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
			var info = new ProcessStartInfo( windows ? "cmd.exe" : "/bin/sh", ( windows ? "/c " : "-c " ) + ( windows ? commandLine : "\"" + commandLine.Replace( "\"", "\\\"" ) + "\"" ) ) { UseShellExecute = false };
			try
			{
				using ( Process process = Process.Start( info ) )
				{
					if ( !process.WaitForExit( timeout > 0 ? timeout * 1000 : Timeout.Infinite ) )
					{
						process.Kill();
						return "it did not end within " + timeout + " seconds";
					}
					return process.ExitCode == 0 ? null : "exit code " + process.ExitCode;
				}
			}
			catch ( Exception e )
			{
				return e.Message;
			}
		}

		/// <summary>
		/// Mails the run's result to the notification address when the plan asks for it (on every
		/// run or only on a failed one), with the plan's log when it asks for a report.
		/// </summary>
		private static void Notify( BasePlan plan, PlanStatus status )
		{
			NotificationSettings notification = plan.Notification;
			string recipient = EngineSettings.Instance.NotificationSettings.Email;
			if ( notification == null || !notification.SendNotification || ( notification.OnlyOnFailure && status.Error == null ) || string.IsNullOrEmpty( recipient ) )
				return;
			var message = new TorbeRo.Base.IEmailSender.EmailMessage();
			message.SetRecipient( recipient );
			message.SetSubject( string.IsNullOrEmpty( notification.Subject ) ? plan.Name + ": " + ( status.Error == null ? "succeeded" : "failed" ) : notification.Subject );
			message.SetHighPriority( status.Error != null );
			message.Body = status.Description + ( status.Error == null ? string.Empty : Environment.NewLine + status.Error.Message );
			if ( notification.GenerateReport )
				message.Attachments.Add( plan.GetLogFileName() );
			try
			{
				new TorbeRo.Base.EmailSender().Send( message );
			}
			catch ( Exception e )
			{
				Log.Error( "The notification of plan " + plan.Name + " was not sent.", e );
			}
		}

		private static void RunFileBackup( Plan plan, PlanStatus status, bool forceFull, PlanRun run, Action<PlanStatus> statusChanged )
		{
			BaseConnection account = plan.GetActualConnection();
			if ( account == null )
			{
				throw new InvalidOperationException( "The plan's account no longer exists." );
			}
			if ( account.IsRestoreOnly )
			{
				throw new InvalidOperationException( "The plan's account " + account.DisplayName + " is restore-only." );
			}
			account = account.Clone();
			var settings = new BackupSettings( plan );
			account.SetBackupOptions( !settings.IsSimple, settings );
			var target = new BackupSession( account, false, false );
			if ( plan.SyncBeforeRun )
			{
				target.GetStorage().SyncHistory();
			}
			var scanner = new BackupScanner( settings, target, plan.ID, run ) { ForceFull = forceFull, Status = status };
			if ( plan.ReBackupModifiedSinceUTC != DateTime.MinValue )
			{
				scanner.ReBackupModifiedSinceUTC = plan.ReBackupModifiedSinceUTC.ToUniversalTime();
			}
			BackupRunner runner = new ParallelBackupRunner( settings, target, scanner, plan.ID, false, run, null, null );
			DatabaseUtil history = target.GetStorage().History;
			var errors = new List<string>();
			int scanFailures = 0;
			DateTime lastSave = DateTime.UtcNow;
			Action<string, string> record = ( path, error ) =>
			{
				history.AddHistoryRecord( plan.ID, OperationTypes.Backup, path, error );
				WriteLog( plan, ( error == null ? "Backed up " : "Failed " ) + path + ( error == null ? string.Empty : ": " + error ) );
				if ( error != null )
				{
					lock ( errors )
					{
						errors.Add( path + ": " + error );
					}
				}
			};
			using ( var job = new CopyJob( plan.ID, target.GetStorage(), status, false ) { Cancelable = run } )
			{
				ICopyJob copy = job;
				copy.AddItemCopiedHandler( new EventHandler<ItemEventArgs>( ( sender, e ) =>
				{
					record( ( (BackupItem)e.GetItem() ).GetPath(), null );
					if ( DateTime.UtcNow - lastSave > TimeSpan.FromSeconds( 1 ) )
					{
						lastSave = DateTime.UtcNow;
						status.SaveAlways( ExecutionStatus.Running );
						statusChanged( status );
					}
				} ) );
				copy.AddItemFailedHandler( new CopyEventHandler( ( sender, e ) => record( e.GetItem().GetPath(), e.GetError().Message ) ) );
				runner.ItemFailed += ( sender, e ) =>
				{
					scanFailures++;
					record( e.GetItem().GetPath(), e.GetError().Message );
				};
				runner.AddFileFoundHandler( ( sender, e ) => copy.Enqueue( e.Params ) );
				runner.RunItems( plan.Items );
				copy.CompleteAdding();
				copy.WaitForCompletion();
			}
			if ( !settings.IsSimple && !run.IsCanceled )
			{
				ApplyRetention( plan, target.GetStorage() );
			}
			if ( plan.ReBackupModifiedSinceUTC != DateTime.MinValue && !run.IsCanceled )
			{
				// The files modified since then are stored again once.
				plan.ReBackupModifiedSinceUTC = DateTime.MinValue;
				PlanManager.SavePlan( plan, false );
			}
			if ( plan.SavePlanInCloud )
			{
				SavePlanInStorage( plan, target.GetStorage() );
			}
			status.FailedFileCount += scanFailures;
			if ( errors.Count > 0 )
			{
				status.Error = new BaseError( string.Join( Environment.NewLine, errors ) );
			}
		}

		/// <summary>
		/// Saves the plan's settings into its storage beside its backups: its XML as the file
		/// $Plans/ID.xml, compressed and encrypted as they are, in place of the one saved before.
		/// </summary>
		private static void SavePlanInStorage( Plan plan, BackupStorage storage )
		{
			using ( var xml = new MemoryStream() )
			{
				PlanManager.Serializer.Serialize( xml, plan );
				xml.Position = 0;
				string path = "$Plans/" + plan.ID + ".xml";
				storage.History.DeleteFileVersion( storage.DestinationId, storage.FileKey( path ) );
				storage.Store( plan.ID, new FileVersion { HistoryPath = path, StorageKey = storage.FileKey( path ), ModifyDateUTC = DateTime.UtcNow, OriginalSize = xml.Length, IsCompressed = true },
					xml, BackupStorage.EncryptionOf( plan.UseEncryption, plan.EncryptionAlgorithm, plan.EncryptionKeySize ), plan.EncryptionPassword );
			}
		}

		/// <summary>
		/// Deletes the stored versions of the plan's files that its retention (or the engine's
		/// default retention) no longer keeps: beyond the number of versions, and older than the
		/// retention time (the newest version of a file only when the plan says so), once they have
		/// been so for the retention delay (TimeSpan.MaxValue: never); and, when the plan says so,
		/// every version of a file deleted from its source that many days before (history keeps
		/// since when each file is found deleted).
		/// </summary>
		private static void ApplyRetention( Plan plan, BackupStorage storage )
		{
			var items = plan.Items.Select( item => item.Path.TrimEnd( '/', '\\' ) ).ToList();
			var versions = storage.History.GetFileVersions( storage.DestinationId )
				.Where( v => items.Any( item => v.HistoryPath == item || v.HistoryPath.StartsWith( item + "/", StringComparison.Ordinal ) || v.HistoryPath.StartsWith( item + "\\", StringComparison.Ordinal ) ) );
			foreach ( var file in versions.GroupBy( v => v.HistoryPath ) )
			{
				var newer = new List<DateTime>();
				DateTime? deleted = storage.History.DeletedLocally( storage.DestinationId, file.Key, !File.Exists( file.Key ) );
				bool deletedLocally = plan.DeleteCloudVersionIfDeletedLocally && deleted.HasValue && DateTime.UtcNow - deleted.Value >= TimeSpan.FromDays( plan.DeleteIfDeletedLocallyAfter );
				foreach ( FileVersion version in file.OrderByDescending( v => v.DBId ) )
				{
					DateTime stored = BackupStorage.VersionTime( version.StorageKey );
					bool kept = Kept( plan, newer, stored );
					newer.Add( stored );
					if ( kept && !deletedLocally )
						continue;
					storage.Delete( version.StorageKey );
					WriteLog( plan, "Retention deleted " + version.HistoryPath + " stored " + stored.ToString( "u", CultureInfo.InvariantCulture ) );
				}
			}
		}

		/// <summary>
		/// Whether the plan keeps a version stored at the time, given the times of the newer versions
		/// of its file or backup (newest first): while its retention keeps it, and for the retention
		/// delay (or the engine's default delay; TimeSpan.MaxValue: forever) after that.
		/// </summary>
		internal static bool Kept( BaseBackupPlan plan, List<DateTime> newer, DateTime stored )
		{
			return DateTime.UtcNow - DroppedSince( plan, newer, stored ) < ( plan.RetentionUseDefaultSettings ? EngineSettings.Instance.DefaultRetentionDelay : plan.RetentionDelay );
		}

		/// <summary>
		/// Since when the plan's retention (or the engine's default retention) no longer keeps a version
		/// stored at the time, given the times of the newer versions of its file or backup (newest
		/// first): since the newer version that made it one too many, or since it grew older than the
		/// retention time (the newest only when the plan says so); DateTime.MaxValue while it is kept.
		/// </summary>
		private static DateTime DroppedSince( BaseBackupPlan plan, List<DateTime> newer, DateTime stored )
		{
			bool useDefault = plan.RetentionUseDefaultSettings;
			TimeSpan age = useDefault ? EngineSettings.Instance.DefaultRetentionTime : plan.RetentionTime;
			int count = useDefault ? EngineSettings.Instance.DefaultRetentionNumberOfVersions : plan.RetentionNumberOfVersions;
			bool deleteLast = !useDefault && plan.RetentionDeleteLastVersion;
			int index = newer.Count;
			DateTime due = age > TimeSpan.Zero && age != TimeSpan.MaxValue && DateTime.UtcNow - stored > age && ( index > 0 || deleteLast ) ? stored + age : DateTime.MaxValue;
			return count > 0 && index >= count && newer[ index - count ] < due ? newer[ index - count ] : due;
		}

		internal static void WriteLog( BasePlan plan, string line )
		{
			lock ( logLock )
			{
				string file = plan.GetLogFileName();
				Directory.CreateDirectory( Path.GetDirectoryName( file ) );
				File.AppendAllText( file, DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" ) + " " + line + Environment.NewLine );
			}
		}

		/// <summary>
		/// A run of a plan in this process, and the stop asked of it here or by another process.
		/// </summary>
		private class PlanRun : ICancelable
		{
			private readonly CancellationFlag flag = new CancellationFlag();
			private readonly string stopFile;

			public PlanRun( Guid planId )
			{
				stopFile = StopFile( planId );
			}

			public Thread Thread { get; set; }

			public bool IsCanceled
			{
				get { return flag.IsCanceled || File.Exists( stopFile ); }
			}

			public void Cancel()
			{
				flag.Cancel();
			}
		}
	}
}
