using System.IO;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;
using Xunit;

/// <summary>
/// What a plan run does around the backup itself: the pre and post actions and the notification.
/// </summary>
public class PlanRunRulesTests : BackupTest
{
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
		RunPlan( plan );
		File.WriteAllText( Path.Combine( Source, "a.txt" ), "alpha, changed" );
		RunPlan( plan );
		string[] versions = System.Array.FindAll( StoredFiles( Store ), f => f.Contains( "/a.txt/" ) );
		Assert.Single( versions );
		Assert.Contains( "Retention deleted " + Path.Combine( Source, "a.txt" ), File.ReadAllText( plan.GetLogFileName() ) );
	}
}
