/*
 * These tests save a plan of the source on the local account, adjust its settings, run it one or
 * more times and inspect the outcome. They check the stored status, the files in storage, the
 * plan's log and the Mail folder in the data folder. Versions lists the stored versions of one
 * source file, and StoredFiles lists everything in storage. Several tests change the source or
 * storage between runs so that a later run meets a different state.
 */
using System;
using System.IO;
using System.Linq;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;
using Xunit;

/// <summary>
/// What a plan run does around the backup itself: the pre and post actions and the notification.
/// </summary>
public class PlanRunRulesTests : BackupTest
{
	/// <summary>
	/// The post action writes post.txt into the data folder, so its presence shows it ran. The
	/// notification only fires on failure, and setting the engine's mail address lets a mail be
	/// written.
	/// </summary>
	private Plan PlanWithActions( string pre, bool terminate )
	{
		Plan plan = SavePlan( "acts", Local );
		plan.Actions.Pre = new BackupActionPre { Enabled = true, FullCommandLine = pre, TerminateOnFailure = terminate, Timeout = 30 };
		plan.Actions.Post = new BackupActionPost { Enabled = true, FullCommandLine = "echo post > " + Path.Combine( DataFolder, "post.txt" ), Timeout = 30 };
		plan.Notification = new NotificationSettings { SendNotification = true, OnlyOnFailure = true, GenerateReport = true };
		EngineSettings.Instance.NotificationSettings.Email = "ops@example.com";
		PlanManager.SavePlan( plan, true );
		return plan;
	}

	[Fact]
	public void ActionsRunAroundTheBackupAndOnlyAFailureIsMailed()
	{
		// On success both action files exist and the status returns to Idle, and no Mail folder is
		// created because only failures are mailed.
		Plan plan = PlanWithActions( "echo pre > " + Path.Combine( DataFolder, "pre.txt" ), true );
		RunPlan( plan );
		Assert.Equal( ExecutionStatus.Idle, PlanStatus.Load( plan.ID ).Mode );
		Assert.True( File.Exists( Path.Combine( DataFolder, "pre.txt" ) ) );
		Assert.True( File.Exists( Path.Combine( DataFolder, "post.txt" ) ) );
		Assert.False( Directory.Exists( Path.Combine( DataFolder, "Mail" ) ) );
	}

	[Fact]
	public void AFailedPreActionThatTerminatesStopsTheRunAndIsMailed()
	{
		// The pre action exits with code 3 and is set to terminate the run. The run fails, nothing
		// is stored, the post action never runs, and the mail holds the engine's address and the
		// exit code.
		Plan plan = PlanWithActions( "exit 3", true );
		RunPlan( plan );
		PlanStatus status = PlanStatus.Load( plan.ID );
		Assert.Equal( ExecutionStatus.Failed, status.Mode );
		Assert.Contains( "exit code 3", status.Error.Message );
		Assert.Empty( StoredFiles( Store ) );
		Assert.False( File.Exists( Path.Combine( DataFolder, "post.txt" ) ) );
		string mail = File.ReadAllText( Directory.GetFiles( Path.Combine( DataFolder, "Mail" ) )[ 0 ] );
		Assert.Contains( "ops@example.com", mail );
		Assert.Contains( "exit code 3", mail );
	}

	[Fact]
	public void RetentionKeepsTheNewestVersionsThePlanAsksFor()
	{
		Plan plan = SavePlan( "kept", Local );
		plan.RetentionNumberOfVersions = 1;
		PlanManager.SavePlan( plan, true );
		// The second run stores the changed a.txt, and retention set to one version deletes the
		// older one. The log counts 1 backed up and 2 skipped because the other two source files
		// did not change.
		RunPlan( plan );
		File.WriteAllText( Path.Combine( Source, "a.txt" ), "alpha, changed" );
		RunPlan( plan );
		string[] versions = System.Array.FindAll( StoredFiles( Store ), f => f.Contains( "/a.txt/" ) );
		Assert.Single( versions );
		Assert.Contains( "Retention deleted " + Path.Combine( Source, "a.txt" ), File.ReadAllText( plan.GetLogFileName() ) );
		Assert.Contains( "1 files backed up, 0 failed, 2 skipped.", File.ReadAllText( plan.GetLogFileName() ) );
	}

	/// <summary>
	/// A plan of the source on the local account, with the settings given, run once.
	/// </summary>
	private Plan RunNew( Action<Plan> settings )
	{
		Plan plan = SavePlan( "rules", Local );
		settings( plan );
		PlanManager.SavePlan( plan, true );
		RunPlan( plan );
		return plan;
	}

	[Fact]
	public void TheRetentionDelayKeepsVersionsRetentionNoLongerKeeps()
	{
		// A one-day retention delay keeps the older version even though only one version is
		// requested, so two remain.
		Plan plan = RunNew( p => { p.RetentionNumberOfVersions = 1; p.RetentionDelay = TimeSpan.FromDays( 1 ); } );
		File.WriteAllText( Path.Combine( Source, "a.txt" ), "alpha, changed" );
		RunPlan( plan );
		Assert.Equal( 2, Versions( Store, "TorbeRo_host1", "a.txt" ).Length );
	}

	[Fact]
	public void VersionsOfAFileDeletedFromTheSourceAreDeletedThatManyDaysLater()
	{
		// After d.txt is deleted, its version survives while the one-day wait lasts. With the wait
		// set to 0 the next run deletes it, and other files' versions stay.
		Plan plan = RunNew( p => { p.DeleteCloudVersionIfDeletedLocally = true; p.DeleteIfDeletedLocallyAfter = 1; } );
		File.Delete( Path.Combine( Source, "sub", "d.txt" ) );
		RunPlan( plan );
		Assert.Single( Versions( Store, "TorbeRo_host1", "sub/d.txt" ) );
		plan.DeleteIfDeletedLocallyAfter = 0;
		RunPlan( plan );
		Assert.Empty( Versions( Store, "TorbeRo_host1", "sub/d.txt" ) );
		Assert.Single( Versions( Store, "TorbeRo_host1", "a.txt" ) );
	}

	[Fact]
	public void FilesModifiedSinceTheReBackupDateAreStoredAgainOnce()
	{
		// b.log's write time is set before the re-backup cutoff, while a.txt was written later.
		// The run with the cutoff stores only a.txt again, the next run adds nothing more, and the
		// cutoff is reset to MinValue.
		File.SetLastWriteTimeUtc( Path.Combine( Source, "b.log" ), new DateTime( 2020, 1, 1, 0, 0, 0, DateTimeKind.Utc ) );
		Plan plan = RunNew( p => { } );
		plan.ReBackupModifiedSinceUTC = new DateTime( 2021, 1, 1, 0, 0, 0, DateTimeKind.Utc );
		RunPlan( plan );
		RunPlan( plan );
		Assert.Equal( 2, Versions( Store, "TorbeRo_host1", "a.txt" ).Length );
		Assert.Single( Versions( Store, "TorbeRo_host1", "b.log" ) );
		Assert.Equal( DateTime.MinValue, plan.ReBackupModifiedSinceUTC );
	}

	[Fact]
	public void ThePlanIsSavedInItsStorageEncryptedAsItsBackups()
	{
		Plan plan = RunNew( p => p.SavePlanInCloud = true );
		// The plan is saved under $Plans in the host's storage folder. It can only be read back
		// with the backups' password.
		string saved = Path.Combine( Store, "TorbeRo_host1", "$Plans", plan.ID + ".xml" );
		Assert.Contains( "<Name>rules</Name>", ReadContent( saved, "secret" ) );
	}

	[Fact]
	public void SyncBeforeRunTakesHistoryFromWhatStorageHolds()
	{
		Plan plan = RunNew( p => p.SyncBeforeRun = true );
		// Once a.txt's stored version is removed, syncing with storage makes the run back it up
		// again, so one version is back. After the local database is deleted, the sync rebuilds
		// history from storage, so all three files are skipped and nothing new is stored.
		File.Delete( Path.Combine( Store, Versions( Store, "TorbeRo_host1", "a.txt" ).Single() ) );
		RunPlan( plan );
		Assert.Single( Versions( Store, "TorbeRo_host1", "a.txt" ) );
		File.Delete( EngineSettings.CurrentDatabaseFilePath );
		RunPlan( plan );
		Assert.Equal( 3, StoredFiles( Store ).Length );
		Assert.Contains( "0 files backed up, 0 failed, 3 skipped.", File.ReadAllText( plan.GetLogFileName() ) );
	}
}
