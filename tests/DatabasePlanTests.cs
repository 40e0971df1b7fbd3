/*
 * Runs the database backup and restore plan commands end to end against the SqlServer folder tree
 * that the constructor builds. The CreateDb, EditDb and CreateRestore helpers each call Fresh, run
 * a new command object and return Output. The tests then read the saved plan back with Stored and
 * run it through PlanManager.RunJob. Backups land under the dest folder, and Versions lists what
 * is there so runs can be counted and compared. Every restore test first creates and runs the Db
 * backup plan, because a restore needs something stored to read from.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Base.Encryption;
using TorbeRo.Base.Schedule;
using Xunit;

/// <summary>
/// The database plan jobs: create and edit a backup plan, create a restore plan, and their runs
/// against the SQL Server stand-in (in the data folder: instance SQL1 with the databases sales and
/// hr, empty instance SQL2).
/// </summary>
public class DatabasePlanTests : PlanTest
{
	/// <summary>
	/// Root of everything the backups store. Versions lists paths relative to it, and the
	/// encryption test reads a stored file back through it.
	/// </summary>
	private readonly string store;

	public DatabasePlanTests()
	{
		store = Path.Combine( DataFolder, "dest" );
		// SQL2 is created with no database folders, so restores into it start on an empty
		// instance.
		Folder( Path.Combine( "SqlServer", "SQL2" ) );
		// The two seeds give the two databases data files of different sizes and contents (40000
		// and 80000 bytes), so a restore of the wrong database would not compare equal.
		Database( "sales", 1 );
		Database( "hr", 2 );
	}

	/// <summary>
	/// Writes one database folder with a data file of 40000 × seed bytes and a text log. The bytes
	/// come from a Random seeded with the same value, so they are the same on every run: seed 2
	/// always gives the same 80000 bytes. The log holds "log of " plus the name, which restore
	/// tests compare as text.
	/// </summary>
	private void Database( string name, int seed )
	{
		string folder = Folder( Path.Combine( "SqlServer", "SQL1", name ) );
		var data = new byte[ 40000 * seed ];
		new Random( seed ).NextBytes( data );
		File.WriteAllBytes( Path.Combine( folder, name + ".mdf" ), data );
		File.WriteAllText( Path.Combine( folder, name + "_log.ldf" ), "log of " + name );
	}

	/// <summary>
	/// Builds the same instance/database/file layout that Database writes. Tests use it both to
	/// read source files and to find restored ones.
	/// </summary>
	private string SqlFile( string instance, string database, string file )
	{
		return Path.Combine( DataFolder, "SqlServer", instance, database, file );
	}

	/// <summary>
	/// Creates a backup plan through DatabaseBackupCommand.
	/// </summary>
	private string CreateDb( params string[] args )
	{
		Fresh();
		var command = new DatabaseBackupCommand();
		command.CreateCommandWord();
		command.Run( args );
		return Output;
	}

	/// <summary>
	/// Goes through DatabaseBackupTask. The tests show that this command edits an existing plan and
	/// then starts it, since its output carries PlanStarted.
	/// </summary>
	private string EditDb( params string[] args )
	{
		Fresh();
		var command = new DatabaseBackupTask();
		command.CreateCommandWord();
		command.Run( args );
		return Output;
	}

	private string CreateRestore( params string[] args )
	{
		Fresh();
		var command = new RestoreDatabaseTask();
		command.CreateCommandWord();
		command.Run( args );
		return Output;
	}

	/// <summary>
	/// Fixed arguments for a backup plan named Db on the Local account, instance SQL1, user sa with
	/// a password. Extra options are appended after the fixed ones, so a test can add selections,
	/// schedules and retention without repeating them.
	/// </summary>
	private static string[] Db( params string[] more )
	{
		return new[] { "-CachedString169", "Db", "-VerifyOptionName", "Local", "-InstanceOption", "SQL1", "-UserOption", "sa", "-PasswordOption", "pw" }.Concat( more ).ToArray();
	}

	/// <summary>
	/// Fixed arguments for a restore plan of the given name and database on Local. A plan created
	/// from them holds SQL1 as the source instance and sa as the user name. The extra options are
	/// appended at the end.
	/// </summary>
	private static string[] Restore( string name, string database, params string[] more )
	{
		return new[] { "-CachedString169", name, "-VerifyOptionName", "Local", "-Pa", "SQL1", "-Pb", database, "-dC", "sa" }.Concat( more ).ToArray();
	}

	/// <summary>
	/// Loads the saved plan by name and runs it, then returns that same object so the caller can
	/// read its Status straight after the run.
	/// </summary>
	private T Run<T>( string name ) where T : BasePlan
	{
		var plan = Stored<T>( name );
		PlanManager.RunJob( plan, true );
		return plan;
	}

	/// <summary>
	/// The stored versions, as paths under the account's folder.
	/// </summary>
	private string[] Versions()
	{
		// Lists every stored file as a path relative to store. The +1 also drops the separator, so
		// "…/dest/a/b" becomes "a/b". The sort is ordinal, so the order does not depend on
		// culture.
		return Directory.GetFiles( store, "*", SearchOption.AllDirectories ).Select( file => file.Substring( store.Length + 1 ) ).OrderBy( file => file, StringComparer.Ordinal ).ToArray();
	}

	private BackupStorage Storage()
	{
		// Single throws unless exactly one account is named Local, so the tests depend on the base
		// class setting up just one.
		return new BackupStorage( EngineSettings.Instance.Accounts.Single( a => a.DisplayName == "Local" ) );
	}

	[Fact]
	public void CreateSavesTheSettingsAndSchedulesAndPrintsTheId()
	{
		// The three type/time pairs fill Schedule, ScheduleDiff and ScheduleTLog in that order, as
		// the next assertions check. "04:30" becomes hour 4 and minute 30 of the third schedule.
		// The "-i json" pair makes the output carry the new plan's Id as a JSON property.
		var output = CreateDb( Db( "-DatabasesSelectionTypeOption", "UserSelected", "-DatabasesOption", "sales", "-DatabasesOption", "hr",
			"-CachedString376", "yes", "-CachedString378", "yes", "-CopyOptionName", "yes", "-RetentionVersionsOptionName", "3",
			"-CachedString251", "CachedString224", "-CachedString255", "02:00", "-CachedString251", "CachedString225", "-CachedString255", "03:00",
			"-CachedString251", "CachedString224", "-CachedString255", "04:30", "-i", "json" ) );

		var plan = Stored<BackupDatabasePlan>( "Db" );
		Assert.Contains( "\"Id\":\"" + plan.ID + "\"", output );
		Assert.Equal( new[] { "SQL1", "sa", "pw" }, new[] { plan.InstanceName, plan.UserName, plan.Password } );
		// The plan is tied to its account by ID, not by display name.
		Assert.Equal( Stored<BackupDatabasePlan>( "Db" ).ConnectionID, EngineSettings.Instance.Accounts.Single( a => a.DisplayName == "Local" ).ID );
		Assert.Equal( new[] { "sales", "hr" }, plan.Databases );
		Assert.True( plan.CopyOnly && plan.Verify && plan.UseCompression );
		Assert.Equal( 3, plan.RetentionNumberOfVersions );
		Assert.Equal( new[] { RecurType.Daily, RecurType.Weekly, RecurType.Daily }, new[] { plan.Schedule.RecurType, plan.ScheduleDiff.RecurType, plan.ScheduleTLog.RecurType } );
		Assert.Equal( new[] { 2, 3, 4, 30 }, new[] { plan.Schedule.Hour, plan.ScheduleDiff.Hour, plan.ScheduleTLog.Hour, plan.ScheduleTLog.Minutes } );
		Assert.True( plan.Schedule.Enabled && plan.ScheduleDiff.Enabled && plan.ScheduleTLog.Enabled );

		// The details output of the saved plan must include the instance and the database list.
		output = Details( "-PlanNameOption", "Db" );
		Assert.Contains( "SqlInstance", output );
		Assert.Contains( "DatabasesToBackupList", output );
	}

	[Fact]
	public void EditRenamesTheStoredPlanSavesItAndRunsItsBackup()
	{
		CreateDb( Db( "-DatabasesSelectionTypeOption", "UserSelected", "-DatabasesOption", "sales" ) );

		// Renames Db to Nightly and replaces the database list with hr alone. The edit also starts
		// the backup, so by the next assertions the store holds only hr's two files.
		var output = EditDb( "-CachedString169", "Db", "-CachedString176", "Nightly", "-DatabasesOption", "hr" );

		Assert.Contains( "PlanStarted", output );
		Assert.Null( Stored<BasePlan>( "Db" ) );
		Assert.Equal( new[] { "hr" }, Stored<BackupDatabasePlan>( "Nightly" ).Databases );
		// Parts 3 and 4 of each '/'-split version are the database folder and the file name. This
		// assumes every stored path has at least five parts.
		Assert.Equal( new[] { "hr/hr.mdf", "hr/hr_log.ldf" }, Versions().Select( v => v.Split( '/' ) ).Select( p => p[ 3 ] + "/" + p[ 4 ] ) );
		Assert.Equal( 2, Stored<BasePlan>( "Nightly" ).Status.UploadedFileCount );

		// An ID that matches no plan gives ErrPlanNotFound, even though a valid plan name is given
		// with it.
		Assert.Contains( "ErrPlanNotFound", EditDb( "-CachedString169", "Nightly", "-CachedString174", "no id" ) );
		// An edit found by ID alone can rename the plan back to Db, and it still starts the run.
		Assert.Contains( "PlanStarted", EditDb( "-CachedString174", Stored<BasePlan>( "Nightly" ).ID.ToString(), "-CachedString176", "Db" ) );
		Assert.NotNull( Stored<BackupDatabasePlan>( "Db" ) );
	}

	[Fact]
	public void RestorePlanIsSavedAndItsRunWritesTheBackupBackByteForByte()
	{
		// AllDatabases backs up both sales and hr, so either can be restored afterwards.
		CreateDb( Db( "-DatabasesSelectionTypeOption", "AllDatabases", "-CopyOptionName", "yes" ) );
		Run<BackupDatabasePlan>( "Db" );
		string data = Path.Combine( DataFolder, "data" );
		string log = Path.Combine( DataFolder, "log" );

		// Restores sales from SQL1 as sales_copy into the empty SQL2, with separate data and log
		// folders, the -oy and -oz options set and a schedule.
		var output = CreateRestore( Restore( "Copy", "sales", "-Pc", "sales_copy", "-Dz", "SQL2", "-oV", data, "-oW", log, "-oy", "yes", "-oz", "yes",
			"-CachedString251", "CachedString224", "-CachedString255", "05:00" ) );
		Assert.Contains( "oS", output );
		var plan = Stored<RestoreDatabasePlan>( "Copy" );
		var restore = plan.DatabaseRestores.Single();
		Assert.Equal( new[] { "SQL1", "sales", "sales_copy" }, new[] { restore.InstanceName, restore.DatabaseName, restore.NewDatabaseName } );
		Assert.Equal( new[] { "SQL2", data, log, "sa" }, new[] { plan.DestinationInstanceName, plan.DataPath, plan.LogPath, plan.UserName } );
		Assert.True( plan.Overwrite && plan.CloseConnection && plan.Schedule.Enabled );
		// No point in time is given, so the plan restores the latest backup.
		Assert.Equal( RestoreType.Latest, plan.RestoreType );

		Run<RestoreDatabasePlan>( "Copy" );

		// The data file arrives byte for byte under the new database name in the data folder, and
		// the log file in the log folder.
		Assert.Equal( File.ReadAllBytes( SqlFile( "SQL1", "sales", "sales.mdf" ) ), File.ReadAllBytes( Path.Combine( data, "sales_copy.mdf" ) ) );
		Assert.Equal( "log of sales", File.ReadAllText( Path.Combine( log, "sales_copy_log.ldf" ) ) );
		// SQL2's files.txt for the new database lists the data file first and then the log file,
		// each at the folder it was written to.
		Assert.Equal( new[] { Path.Combine( data, "sales_copy.mdf" ), Path.Combine( log, "sales_copy_log.ldf" ) },
			File.ReadAllLines( SqlFile( "SQL2", "sales_copy", "files.txt" ) ) );
		Assert.Null( Stored<BasePlan>( "Copy" ).Status.Error );

		output = Details( "-PlanNameOption", "Copy" );
		Assert.Contains( "SourceDatabaseName", output );
		Assert.Contains( "DestinationInstance", output );
	}

	[Fact]
	public void SchedulesAreTakenInTurnAndTheEditSwitchesTurnThemOff()
	{
		// A CachedString251 with no CachedString255 after it is refused with CachedString219, and
		// no plan is saved.
		Assert.Contains( "CachedString219", CreateDb( Db( "-CachedString251", "CachedString224" ) ) );
		Assert.Null( Stored<BasePlan>( "Db" ) );

		CreateDb( Db( "-CachedString251", "CachedString224", "-CachedString255", "01:00", "-CachedString251", "CachedString224", "-CachedString255", "02:00",
			"-CachedString251", "CachedString224", "-CachedString255", "03:00" ) );
		// -DBDiffSwitch turns off only the differential schedule. The full and transaction-log
		// schedules stay on, as the next assertion checks.
		Assert.Contains( "DBDiffScheduleDisabled", EditDb( "-CachedString169", "Db", "-DBDiffSwitch" ) );
		var plan = Stored<BackupDatabasePlan>( "Db" );
		Assert.Equal( new[] { true, false, true }, new[] { plan.Schedule.Enabled, plan.ScheduleDiff.Enabled, plan.ScheduleTLog.Enabled } );

		// CachedString670 turns all three schedules off.
		Assert.Contains( "DisableSchedularMessage", EditDb( "-CachedString169", "Db", "-CachedString670" ) );
		plan = Stored<BackupDatabasePlan>( "Db" );
		Assert.Equal( new[] { false, false, false }, new[] { plan.Schedule.Enabled, plan.ScheduleDiff.Enabled, plan.ScheduleTLog.Enabled } );

		// Enables the differential schedule while the full schedule stays off. The plain edit that
		// follows turns the differential schedule off again and reports
		// DifferentialScheduleDisabled, so a differential schedule is not kept on without a full
		// one.
		plan.ScheduleDiff.Enabled = true;
		PlanManager.SavePlan( plan, false );
		Assert.Contains( "DifferentialScheduleDisabled", EditDb( "-CachedString169", "Db" ) );
		Assert.False( Stored<BackupDatabasePlan>( "Db" ).ScheduleDiff.Enabled );
	}

	[Fact]
	public void SelectionDecidesWhichDatabasesAreBackedUp()
	{
		// An unknown selection type fails with the enum parse message, and nothing is saved.
		Assert.Contains( "Requested value 'Some' was not found", CreateDb( Db( "-DatabasesSelectionTypeOption", "Some" ) ) );
		Assert.Null( Stored<BasePlan>( "Db" ) );

		// With AllDatabases, the database given by name is dropped: the saved list is empty, and
		// the run stores both databases, 2 files each, for 4 versions.
		CreateDb( Db( "-DatabasesSelectionTypeOption", "AllDatabases", "-DatabasesOption", "sales" ) );
		Assert.Empty( Stored<BackupDatabasePlan>( "Db" ).Databases );
		Run<BackupDatabasePlan>( "Db" );
		Assert.Equal( 4, Versions().Length );
		Assert.Null( Stored<BasePlan>( "Db" ).Status.Error );

		// This plan gives no password. It names one missing database and one real one.
		CreateDb( "-CachedString169", "Some", "-VerifyOptionName", "Local", "-InstanceOption", "SQL1", "-UserOption", "sa",
			"-DatabasesSelectionTypeOption", "UserSelected", "-DatabasesOption", "nosuch", "-DatabasesOption", "sales" );
		var status = Run<BackupDatabasePlan>( "Some" ).Status;
		// The store now holds 6 files, the earlier 4 plus sales's 2 again. The missing database
		// counts as one failed file, while sales's 2 files upload, and the run's error names the
		// missing database.
		Assert.Equal( 6, Versions().Length );
		Assert.Equal( new[] { 2, 1 }, new[] { status.UploadedFileCount, status.FailedFileCount } );
		Assert.Contains( "Database nosuch does not exist on instance SQL1", status.Error.Message );

		var plan = Stored<BackupDatabasePlan>( "Some" );
		// This changes and saves the saved copy, but RunJob then runs the same in-memory object. A
		// plan with no user name fails before any database is read.
		plan.UserName = null;
		PlanManager.SavePlan( plan, false );
		PlanManager.RunJob( plan, true );
		Assert.Contains( "needs a user name", plan.Status.Error.Message );
		// With Windows authentication no user name is needed, so the next failure is the empty
		// database list.
		plan.WindowsAuthentication = true;
		plan.Databases.Clear();
		PlanManager.RunJob( plan, true );
		Assert.Contains( "No databases are selected", plan.Status.Error.Message );
	}

	[Fact]
	public void RestoreKeepsAnExistingDatabaseUnlessToldAndPicksTheBackupOfThePointInTime()
	{
		// A restore plan without a source database is refused with PF, and no plan is saved.
		Assert.Contains( "PF", CreateRestore( "-CachedString169", "R", "-VerifyOptionName", "Local", "-Pa", "SQL1" ) );
		Assert.Null( Stored<BasePlan>( "R" ) );
		CreateDb( Db( "-DatabasesSelectionTypeOption", "UserSelected", "-DatabasesOption", "sales" ) );
		Run<BackupDatabasePlan>( "Db" );
		byte[] first = File.ReadAllBytes( SqlFile( "SQL1", "sales", "sales.mdf" ) );
		// The round-trip "o" format keeps fractions of a second. The 20 ms sleep puts the second
		// backup after this moment, so a restore at this point in time must pick the first backup.
		string between = DateTime.Now.ToString( "o" );
		Thread.Sleep( 20 );
		File.WriteAllText( SqlFile( "SQL1", "sales", "sales.mdf" ), "changed" );
		Run<BackupDatabasePlan>( "Db" );

		// When no new name is given, the restore targets the source database itself. Without
		// overwrite, the run refuses and leaves sales alone.
		CreateRestore( Restore( "Keep", "sales" ) );
		Assert.Equal( "sales", Stored<RestoreDatabasePlan>( "Keep" ).DatabaseRestores.Single().NewDatabaseName );
		Assert.Contains( "does not overwrite it", Run<RestoreDatabasePlan>( "Keep" ).Status.Error.Message );

		File.WriteAllText( SqlFile( "SQL1", "sales", "sales.mdf" ), "current" );
		// A sales.connections file beside the database folders marks sales as in use. With
		// overwrite but without -oz, the restore fails and the current data file stays.
		string connections = Path.Combine( DataFolder, "SqlServer", "SQL1", "sales.connections" );
		File.WriteAllText( connections, "app1" );
		CreateRestore( Restore( "Back", "sales", "-oy", "yes", "-CachedString512", between ) );
		Assert.Contains( "is in use", Run<RestoreDatabasePlan>( "Back" ).Status.Error.Message );
		Assert.Equal( "current", File.ReadAllText( SqlFile( "SQL1", "sales", "sales.mdf" ) ) );

		// Adding -oz lets the restore go ahead. The run deletes the connections file and writes
		// back the bytes of the first backup, the one before the point in time.
		CreateRestore( Restore( "Close", "sales", "-oy", "yes", "-oz", "yes", "-CachedString512", between ) );
		Assert.Null( Run<RestoreDatabasePlan>( "Close" ).Status.Error );
		Assert.Equal( first, File.ReadAllBytes( SqlFile( "SQL1", "sales", "sales.mdf" ) ) );
		Assert.False( File.Exists( connections ) );
	}

	[Fact]
	public void EncryptedBackupsAreVerifiedAndNeedThePasswordToRestore()
	{
		// Encryption is set on the saved plan directly, because the create arguments here carry no
		// encryption option. The plan is saved before it runs.
		CreateDb( Db( "-DatabasesSelectionTypeOption", "UserSelected", "-DatabasesOption", "hr", "-CachedString378", "yes" ) );
		var plan = Stored<BackupDatabasePlan>( "Db" );
		plan.UseEncryption = true;
		plan.EncryptionAlgorithm = EncryptionAlgorithm.AES256;
		plan.EncryptionKeySize = 256;
		plan.EncryptionPassword = "secret";
		PlanManager.SavePlan( plan, false );
		Run<BackupDatabasePlan>( "Db" );
		Assert.Null( Stored<BasePlan>( "Db" ).Status.Error );
		// The stored log file must not contain its plain text, which shows that the stored copy is
		// encrypted.
		Assert.DoesNotContain( "log of hr", File.ReadAllText( Path.Combine( store, Versions().Single( v => v.Contains( ".ldf" ) ) ) ) );

		CreateRestore( Restore( "Wrong", "hr", "-Pc", "hr2", "-CachedString660", "guess" ) );
		Assert.Contains( "password", Run<RestoreDatabasePlan>( "Wrong" ).Status.Error.Message );
		byte[] hr = File.ReadAllBytes( SqlFile( "SQL1", "hr", "hr.mdf" ) );
		// Even with overwrite, a wrong password fails before the existing hr data file is touched.
		CreateRestore( Restore( "Over", "hr", "-oy", "yes", "-CachedString660", "guess" ) );
		Assert.Contains( "password", Run<RestoreDatabasePlan>( "Over" ).Status.Error.Message );
		Assert.Equal( hr, File.ReadAllBytes( SqlFile( "SQL1", "hr", "hr.mdf" ) ) );
		// With the plan's own encryption password, hr restores as hr2 with an identical data file.
		CreateRestore( Restore( "Right", "hr", "-Pc", "hr2", "-CachedString660", "secret" ) );
		Run<RestoreDatabasePlan>( "Right" );
		Assert.Equal( File.ReadAllBytes( SqlFile( "SQL1", "hr", "hr.mdf" ) ), File.ReadAllBytes( SqlFile( "SQL1", "hr2", "hr2.mdf" ) ) );
	}

	[Fact]
	public void ADatabaseWhoseFilesAreNotAllStoredLeavesNoBackupOfIt()
	{
		// A files.txt in hr's folder lists its data file and a log file that does not exist. The
		// whole database is then left out of the store: nothing uploads, no versions remain, and
		// history keeps one record, the error for gone.ldf.
		File.WriteAllLines( SqlFile( "SQL1", "hr", "files.txt" ), new[] { SqlFile( "SQL1", "hr", "hr.mdf" ), SqlFile( "SQL1", "hr", "gone.ldf" ) } );
		CreateDb( Db( "-DatabasesSelectionTypeOption", "UserSelected", "-DatabasesOption", "hr" ) );
		var plan = Run<BackupDatabasePlan>( "Db" );
		Assert.Contains( "gone.ldf", plan.Status.Error.Message );
		Assert.Equal( 0, plan.Status.UploadedFileCount );
		Assert.Empty( Versions() );
		var records = Storage().History.GetHistoryRecords( plan.ID, TorbeRo.Backup.Engine.DBUtils.OperationTypes.Backup, DateTime.MinValue );
		Assert.EndsWith( "gone.ldf", Assert.Single( records, record => record.GetError() != null ).GetPath() );
		Assert.Single( records );

		// A restore of that database then fails because the account holds no backup of it.
		CreateRestore( Restore( "R", "hr", "-Pc", "hr2" ) );
		Assert.Contains( "holds no backup", Run<RestoreDatabasePlan>( "R" ).Status.Error.Message );
	}

	[Fact]
	public void RetentionKeepsTheNewestBackupsOfADatabaseWithAllTheirFiles()
	{
		// With one version kept, the second run removes both files of the first run. Two files
		// remain, none of them from the first run, and history counts 2 versions.
		CreateDb( Db( "-DatabasesSelectionTypeOption", "UserSelected", "-DatabasesOption", "sales", "-RetentionVersionsOptionName", "1" ) );
		Run<BackupDatabasePlan>( "Db" );
		string[] first = Versions();
		Thread.Sleep( 20 );
		Run<BackupDatabasePlan>( "Db" );

		Assert.Equal( 2, Versions().Length );
		Assert.Empty( Versions().Intersect( first ) );
		var storage = Storage();
		Assert.Equal( 2, storage.History.GetFileVersionCount( storage.DestinationId ) );
	}

	[Fact]
	public void TheRetentionDelayKeepsABackupThatRetentionNoLongerKeeps()
	{
		// With a retention delay of 1, the first run's files stay next to the second run's, so 2
		// runs × 2 files give 4.
		CreateDb( Db( "-DatabasesSelectionTypeOption", "UserSelected", "-DatabasesOption", "sales", "-RetentionVersionsOptionName", "1", "-RetentionDelayOptionName", "1" ) );
		Run<BackupDatabasePlan>( "Db" );
		Thread.Sleep( 20 );
		Run<BackupDatabasePlan>( "Db" );

		Assert.Equal( 4, Versions().Length );
	}

	[Fact]
	public void ARestoreOntoAFolderOrIntoAFolderThatIsAFileKeepsTheDatabaseItWouldReplace()
	{
		CreateDb( Db( "-DatabasesSelectionTypeOption", "UserSelected", "-DatabasesOption", "sales" ) );
		Run<BackupDatabasePlan>( "Db" );
		// Makes data/hr.mdf a folder where the restore would write the data file of sales restored
		// as hr.
		Folder( Path.Combine( "data", "hr.mdf" ) );
		string file = Path.Combine( DataFolder, "log.txt" );
		File.WriteAllText( file, "a file" );

		CreateRestore( Restore( "Folder", "sales", "-Pc", "hr", "-oV", Path.Combine( DataFolder, "data" ), "-oy", "yes" ) );
		// The restore fails on the existing path, and the existing hr database, checked through
		// its log file, is unchanged.
		Assert.Contains( "hr.mdf exists already", Run<RestoreDatabasePlan>( "Folder" ).Status.Error.Message );
		Assert.Equal( "log of hr", File.ReadAllText( SqlFile( "SQL1", "hr", "hr_log.ldf" ) ) );
		// Here the log folder given is a file, and that failure too leaves hr unchanged.
		CreateRestore( Restore( "File", "sales", "-Pc", "hr", "-oW", file, "-oy", "yes" ) );
		Assert.Contains( "its folder is a file", Run<RestoreDatabasePlan>( "File" ).Status.Error.Message );
		Assert.Equal( "log of hr", File.ReadAllText( SqlFile( "SQL1", "hr", "hr_log.ldf" ) ) );
	}

	[Fact]
	public void ARestoreOntoAFileThatIsThereAlreadyKeepsTheDatabaseItWouldReplace()
	{
		CreateDb( Db( "-DatabasesSelectionTypeOption", "UserSelected", "-DatabasesOption", "sales" ) );
		Run<BackupDatabasePlan>( "Db" );
		string data = Folder( "data" );
		// A stray file already at the data file's target path blocks the restore in the same way a
		// folder does.
		File.WriteAllText( Path.Combine( data, "hr.mdf" ), "stray" );

		CreateRestore( Restore( "Over", "sales", "-Pc", "hr", "-oV", data, "-oy", "yes" ) );
		Assert.Contains( "hr.mdf exists already", Run<RestoreDatabasePlan>( "Over" ).Status.Error.Message );
		Assert.Equal( "log of hr", File.ReadAllText( SqlFile( "SQL1", "hr", "hr_log.ldf" ) ) );
	}

	[Fact]
	public void TheFileMaskPicksTheFilesThatAreRestored()
	{
		CreateDb( Db( "-DatabasesSelectionTypeOption", "UserSelected", "-DatabasesOption", "sales" ) );
		Run<BackupDatabasePlan>( "Db" );

		// The mask is upper case and the stored file name is lower case, yet it matches, so only
		// s2.mdf is restored into SQL1's s2 folder.
		CreateRestore( Restore( "Data", "sales", "-Pc", "s2", "-oX", "*.MDF" ) );
		Assert.Null( Run<RestoreDatabasePlan>( "Data" ).Status.Error );
		Assert.Equal( new[] { "s2.mdf" }, Directory.GetFiles( Path.Combine( DataFolder, "SqlServer", "SQL1", "s2" ) ).Select( Path.GetFileName ) );
		// A mask that matches no stored file fails the run with a message naming the mask.
		CreateRestore( Restore( "None", "sales", "-Pc", "s3", "-oX", "*.bak" ) );
		Assert.Contains( "matches the file mask *.bak", Run<RestoreDatabasePlan>( "None" ).Status.Error.Message );
	}
}
