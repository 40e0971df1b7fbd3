/*
 * Restores what BackupTest's plans stored, through RestoreFilesCommand for restore now,
 * RestoreCommand to create and run a restore plan, and RestorePlanCommand to edit one. Most
 * backups use the encrypted "enc" plan on Local, so the restores pass "secret". A restored Source
 * folder comes back as a folder named "source" under target, while a restored single file lands
 * directly in target.
 */
using System;
using System.IO;
using System.Linq;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Plan;
using Xunit;

/// <summary>
/// Restores of what the backup engine stored: restore now, restore plans (created, edited, run).
/// </summary>
public class RestoreTests : BackupTest
{
	private string RestoreNow( params string[] args )
	{
		// Only the captured text is cleared here, not CommandContext. The structured-output flag
		// set later in a test therefore stays on for that test's next restore.
		Console_.GetStringBuilder().Clear();
		var command = new RestoreFilesCommand();
		command.CreateCommandWord();
		command.Run( args );
		return Output;
	}

	[Fact]
	public void RestoreNowBringsBackAnEncryptedCompressedFolderToANewFolder()
	{
		// A fixed modification time lets the test check that the restore brings the original time
		// back.
		File.SetLastWriteTimeUtc( Path.Combine( Source, "b.log" ), new DateTime( 2020, 5, 1, 10, 0, 0, DateTimeKind.Utc ) );
		RunPlan( SavePlan( "enc", Local ) );
		string target = Path.Combine( DataFolder, "restored" );

		string output = RestoreNow( "-VerifyOptionName", "local", "-CachedString397", Source, "-CachedString575", target, "-CachedString660", "secret" );

		Assert.Contains( "RestoreCompletedMessage", output );
		Assert.Equal( File.ReadAllBytes( Path.Combine( Source, "b.log" ) ), File.ReadAllBytes( Path.Combine( target, "source", "b.log" ) ) );
		Assert.Equal( "delta", File.ReadAllText( Path.Combine( target, "source", "sub", "d.txt" ) ) );
		Assert.False( File.Exists( Path.Combine( target, "source", "c.tmp" ) ) );
		Assert.Equal( new DateTime( 2020, 5, 1, 10, 0, 0, DateTimeKind.Utc ), File.GetLastWriteTimeUtc( Path.Combine( target, "source", "b.log" ) ) );

		CommandContext.IsStructuredOutput = true;
		// With the wrong password and a missing path, three files fail. "/nothing" must appear
		// after the opening tag of the not-found list.
		string xml = RestoreNow( "-VerifyOptionName", "local", "-CachedString397", Source, "-CachedString397", "/nothing", "-CachedString575", target, "-CachedString660", "wrong" );
		Assert.Contains( "<FailedFileCount>3</FailedFileCount>", xml );
		Assert.Contains( "/nothing", xml.Substring( xml.IndexOf( "<NotFoundList>" ) ) );
	}

	/// <summary>
	/// a.txt backed up as modified in 2020 ("v1") and in 2022 ("v2"), restored over a local a.txt.
	/// </summary>
	[Fact]
	public void RestoreNowTakesTheVersionAtThePointInTimeAndOverwritesSkipsOrRestoresOnlyNewer()
	{
		string file = Path.Combine( Source, "a.txt" );
		Plan plan = SavePlan( "enc", Local );
		File.WriteAllText( file, "v1" );
		File.SetLastWriteTime( file, new DateTime( 2020, 1, 1, 12, 0, 0 ) );
		RunPlan( plan );
		File.WriteAllText( file, "v2" );
		File.SetLastWriteTime( file, new DateTime( 2022, 1, 1, 12, 0, 0 ) );
		RunPlan( plan );
		string target = Path.Combine( DataFolder, "restored" );
		string local = Path.Combine( target, "a.txt" );
		// The shared arguments restore a.txt alone into target. Each call adds its own options.
		Func<string[], string> restore = extra => RestoreNow( new[] { "-VerifyOptionName", "local", "-CachedString397", file, "-CachedString575", target, "-CachedString660", "secret" }.Concat( extra ).ToArray() );

		// 2021 falls between the two versions, so v1 (2020) is taken rather than v2 (2022).
		restore( new[] { "-CachedString512", "2021-01-01" } );
		Assert.Equal( "v1", File.ReadAllText( local ) );
		// CachedString588 keeps the existing file, so it stays v1 and a skipped count is printed.
		restore( new[] { "-CachedString588" } );
		Assert.Equal( "v1", File.ReadAllText( local ) );
		Assert.Contains( "SkippedFileCountFormat", Output );
		// The backed-up v2 (2022) is newer than the local v1, whose 2020 time was restored with
		// it, so v2 replaces it.
		restore( new[] { "-CachedString591" } );
		Assert.Equal( "v2", File.ReadAllText( local ) );
		// A file written now is newer than 2022, so the newer-only restore leaves it alone.
		File.WriteAllText( local, "local" );
		restore( new[] { "-CachedString591" } );
		Assert.Equal( "local", File.ReadAllText( local ) );
		// With no rule option, the latest version overwrites the file and carries its 2022 time.
		restore( new string[ 0 ] );
		Assert.Equal( "v2", File.ReadAllText( local ) );
		Assert.Equal( new DateTime( 2022, 1, 1, 12, 0, 0 ), File.GetLastWriteTime( local ) );
	}

	[Fact]
	public void ARestorePlanIsCreatedAndRunToTheOriginalPlaceWithDeletedFilesOnlyWhenItSaysSo()
	{
		Plan backup = SavePlan( "enc", Local );
		RunPlan( backup );
		// The second run records d.txt as deleted in the latest backup.
		File.Delete( Path.Combine( Source, "sub", "d.txt" ) );
		RunPlan( backup );
		File.WriteAllText( Path.Combine( Source, "a.txt" ), "changed" );

		var command = new RestoreCommand();
		command.CreateCommandWord();
		// This restore goes to the original place: a.txt reverts to "alpha", and d.txt stays
		// deleted because this plan gave no options for deleted files.
		command.Run( new[] { "-VerifyOptionName", "local", "-CachedString169", "back", "-CachedString397", Source, "-CachedString660", "secret" } );

		Assert.Equal( Source, ( (RestorePlan)PlanManager.FindPlan( "back" ) ).Items.Single().Path );
		Assert.Equal( "alpha", File.ReadAllText( Path.Combine( Source, "a.txt" ) ) );
		Assert.False( File.Exists( Path.Combine( Source, "sub", "d.txt" ) ) );

		command = new RestoreCommand();
		command.CreateCommandWord();
		// With these two options added, the deleted d.txt comes back, the plan is stored with
		// LimitRestore set, and its log names the file.
		command.Run( new[] { "-VerifyOptionName", "local", "-CachedString169", "deleted", "-CachedString397", Source, "-CachedString660", "secret", "-CachedString585", "yes", "-CachedString595" } );
		Assert.Equal( "delta", File.ReadAllText( Path.Combine( Source, "sub", "d.txt" ) ) );
		Assert.True( ( (RestorePlan)PlanManager.FindPlan( "deleted" ) ).LimitRestore );
		Assert.Contains( "Restored " + Path.Combine( Source, "sub", "d.txt" ), File.ReadAllText( PlanManager.FindPlan( "deleted" ).GetLogFileName() ) );
	}

	[Fact]
	public void EditingARestorePlanChangesItsItemsDestinationPointInTimeAndRules()
	{
		var plan = new RestorePlan { Name = "back", ConnectionID = Local.ID };
		plan.Items.Add( Source );
		PlanManager.SavePlan( plan, true );
		string target = Path.Combine( DataFolder, "restored" );

		var command = new RestorePlanCommand();
		command.CreateCommandWord();
		// Giving a destination clears RestoreToOriginalLocation, and the date becomes a
		// CustomPoint restore time. The last two options set SkipExistingFiles and OnlyNewFiles.
		command.Run( new[] { "-CachedString169", "back", "-VerifyOptionName", "local", "-CachedString397", Path.Combine( Source, "a.txt" ),
			"-CachedString575", target, "-CachedString512", "2021-03-04 05:06", "-CachedString588", "-CachedString591" } );

		PlanManager.SendMessage( new TorbeRo.Backup.Engine.Status.Monitoring.SystemMessage( "reload", TorbeRo.Backup.Engine.Status.Monitoring.CallBackEventTypes.PlanChanged, false ) );
		var saved = (RestorePlan)PlanManager.FindPlan( plan.ID );
		Assert.Equal( Path.Combine( Source, "a.txt" ), saved.Items.Single().Path );
		Assert.False( saved.RestoreToOriginalLocation );
		Assert.Equal( target, saved.Destination );
		Assert.Equal( RestoreType.CustomPoint, saved.RestoreType );
		Assert.Equal( new DateTime( 2021, 3, 4, 5, 6, 0 ), saved.PointInTime );
		Assert.True( saved.SkipExistingFiles );
		Assert.True( saved.OnlyNewFiles );
	}

	[Fact]
	public void ASimpleBackupsPlainCopiesAreRestoredAsFilesWithOneVersion()
	{
		// This simple plan stores plain copies without encryption, so these restores pass no
		// password.
		var plan = new Plan { Name = "simple", ConnectionID = Local.ID, IsSimple = true };
		plan.Items.Add( Source );
		PlanManager.SavePlan( plan, true );
		RunPlan( plan );
		string target = Path.Combine( DataFolder, "restored" );

		RestoreNow( "-VerifyOptionName", "local", "-CachedString397", Source, "-CachedString575", target );
		Assert.Equal( "delta", File.ReadAllText( Path.Combine( target, "source", "sub", "d.txt" ) ) );
		RestoreNow( "-VerifyOptionName", "local", "-CachedString397", Path.Combine( Source, "a.txt" ), "-CachedString575", target );
		Assert.Equal( "alpha", File.ReadAllText( Path.Combine( target, "a.txt" ) ) );
	}
}
