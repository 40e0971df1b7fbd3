/*
 * Tests the settings, reset and database commands by running them against the base class's data
 * folder and checking both the printed Output and what was saved to disk. Settings and
 * Notification each build a fresh SettingsPage, register its command word and then parse the
 * arguments. ReadBack reloads the saved settings file so that assertions check what was persisted.
 * The reset and shrink tests set up real database and log files first, then check that the files
 * are gone or smaller afterwards.
 */
using System;
using System.IO;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Base;
using Xunit;

/// <summary>
/// The settings command (Main's advanced instance, the dispatcher's plain one and the notification
/// instance), reset settings and the history database's maintenance.
/// </summary>
public class SettingsTests : CommandTest
{
	/// <summary>
	/// Every call starts from a new page, so no parsed state carries over between calls and only
	/// the saved file links them; the advanced flag decides whether the advanced options are
	/// accepted at all.
	/// </summary>
	private void Settings( bool advanced, params string[] args )
	{
		var page = new SettingsPage();
		page.CreateCommandWord();
		page.ApplyAdvancedMode( advanced, args );
	}

	/// <summary>
	/// Notification options are parsed through the advanced command word with ParseArguments,
	/// unlike Settings, which goes through ApplyAdvancedMode.
	/// </summary>
	private void Notification( params string[] args )
	{
		var page = new SettingsPage();
		page.CreateAdvancedCommandWord();
		page.ParseArguments( args );
	}

	/// <summary>
	/// Loading from FileName before reading Instance means a value that was set in memory but never
	/// saved fails the assertions.
	/// </summary>
	private static EngineSettings ReadBack()
	{
		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		return EngineSettings.Instance;
	}

	[Fact]
	public void AdvancedSettingsAreStoredAndReadBack()
	{
		// The asserted values below show which property each option sets, for example "-Qm 500"
		// both enables the bandwidth limit and sets it to 500, and "-cN 30" becomes a retention
		// time of 30 days.
		Settings( true, "-Qm", "500", "-Qv", "6000", "-MN", "7", "-cN", "30", "-co", "5", "-Qz", "100",
			"-Qo", "qV", "-QQ", "proxy.example.org", "-QR", "3128", "-QS", "yes", "-Qt", "bob", "-Qu", "secret",
			"-ab", "KT", "-qK", "true" );
		Assert.Contains( "RM", Output );
		var s = ReadBack();
		Assert.True( s.Bandwidth.BandwidthLimitEnabled );
		Assert.Equal( 500, s.Bandwidth.BandwidthLimit );
		Assert.Equal( 6000, s.ChunkSizeKB );
		Assert.Equal( 7, s.RealSimultaneousTransfers );
		Assert.Equal( TimeSpan.FromDays( 30 ), s.DefaultRetentionTime );
		Assert.Equal( 5, s.DefaultRetentionNumberOfVersions );
		Assert.Equal( 100, s.DefaultRetentionNumberOfHistoryRecords );
		Assert.True( s.Proxer.UseProxy );
		Assert.False( s.Proxer.UseDefault );
		Assert.Equal( "proxy.example.org", s.Proxer.Address );
		Assert.Equal( 3128, s.Proxer.Port );
		Assert.True( s.Proxer.UseAuthentication );
		Assert.Equal( "secret", s.Proxer.Password );
		Assert.Equal( LoggingLevel.NoLog, s.LoggingLevel );
		Assert.True( s.IgnoreSSLValidation );
	}

	[Fact]
	public void ValuesOutOfRangeAreReportedAndNotStored()
	{
		// All four values are rejected, but only two messages are asserted; the read-back below
		// shows that none of the rejected values were stored.
		Settings( true, "-Qv", "100", "-MN", "100", "-co", "many", "-Qm", "fast" );
		Assert.Contains( "Invalid value '100' for option Qv", Output );
		Assert.Contains( "Invalid value 'many' for option co", Output );
		var s = ReadBack();
		// These are the defaults that remain: 10 * 1024 = 10240 KB chunks, 5 transfers and
		// int.MaxValue versions.
		Assert.Equal( 10 * 1024, s.ChunkSizeKB );
		Assert.Equal( 5, s.RealSimultaneousTransfers );
		Assert.Equal( int.MaxValue, s.DefaultRetentionNumberOfVersions );
		Assert.False( s.Bandwidth.BandwidthLimitEnabled );
	}

	[Fact]
	public void SmallChunkSizeIsRaisedAndKeywordKeepsEveryVersion()
	{
		Settings( true, "-co", "5" );
		// The first call stores 5 versions. In this second call, a 2000 KB chunk size is raised to
		// 5120 KB, the keyword replaces the stored 5 with int.MaxValue, and "no" turns the limit
		// off.
		Settings( true, "-Qv", "2000", "-co", "Df", "-Qm", "no" );
		var s = ReadBack();
		Assert.Equal( 5120, s.ChunkSizeKB );
		Assert.Equal( int.MaxValue, s.DefaultRetentionNumberOfVersions );
		Assert.Contains( "qs", Output );
	}

	[Fact]
	public void PlainModeOffersNoAdvancedOptions()
	{
		Settings( false, "-Qm", "500" );
		Assert.Contains( "Unknown option: -Qm", Output );
		// A rejected option leaves no settings file behind.
		Assert.False( File.Exists( EngineSettings.FileName ) );
	}

	[Fact]
	public void DatabaseFolderMovesTheHistoryDatabase()
	{
		File.WriteAllText( EngineSettings.CurrentDatabaseFilePath, "history" );
		var target = Path.Combine( DataFolder, "db" );
		// The first attempt targets a folder that does not exist yet; the move only succeeds after
		// the folder is created.
		Settings( false, "-qd", target );
		Assert.Contains( "RG", Output );
		Directory.CreateDirectory( target );
		Settings( false, "-qd", target );
		Assert.Contains( "RK", Output );
		Assert.Equal( target, ReadBack().DatabaseFilePath );
		Assert.Equal( Path.Combine( target, EngineSettings.DATABASE_FILENAME ), EngineSettings.CurrentDatabaseFilePath );
		Assert.Equal( "history", File.ReadAllText( EngineSettings.CurrentDatabaseFilePath ) );
		// The file is moved rather than copied: its content arrives intact, no copy stays at the
		// old location, and the service is running afterwards.
		Assert.False( File.Exists( Path.Combine( DataFolder, EngineSettings.DATABASE_FILENAME ) ) );
		Assert.True( DatabaseLock.IsServiceRunning( EngineSettings.ServiceName ) );
	}

	[Fact]
	public void DefaultProductAndUserModeGoToTheLicenceData()
	{
		Settings( false, "-qJ", "FREE" );
		Assert.True( EditionInfo.IsLimitedEdition() );
		// Repeating the same user-mode value gives a different message from the first call; only
		// "everyone" is checked to set CommonUserMode.
		Settings( false, "-qC", "qn" );
		Assert.Contains( "qQ", Output );
		Settings( false, "-qC", "qn" );
		Assert.Contains( "qO", Output );
		Settings( false, "-qC", "everyone" );
		Assert.Contains( "qp", Output );
		Assert.True( LicenseData.Instance.CommonUserMode );
		Assert.Contains( "<DefaultProductID>FREE</DefaultProductID>", File.ReadAllText( Path.Combine( DataFolder, LicenseData.LicenseFileName ) ) );
	}

	[Fact]
	public void EditionOptionOfTheManagedEditionStoresTheChosenEdition()
	{
		Settings( false, "-qJ", "MANAGED" );
		// Under the managed edition, "gold" is refused, while "free" is accepted and stored in
		// upper case.
		Settings( false, "-Mq", "gold" );
		Assert.Contains( "MW", Output );
		Settings( false, "-Mq", "free" );
		Assert.Contains( "Od", Output );
		Assert.Equal( "FREE", LicenseData.Instance.DefaultProductID );
	}

	[Fact]
	public void NotificationSettingsAreStored()
	{
		Notification( "-ML", "rEx@example.org", "-dC", "Rex", "-Rp", "yes", "-Rq", "smtp.example.org", "-Rr", "2525",
			"-Rs", "backup@example.org", "-Rt", "true", "-Ru", "true", "-Rv", "mailer", "-Rw", "pw" );
		var n = ReadBack().NotificationSettings;
		Assert.Equal( "rEx@example.org", n.Email );
		Assert.Equal( "Rex", n.UserName );
		Assert.True( n.UseSMTPServer && n.UseSSL && n.SMTPRequiresAuthentication );
		Assert.Equal( "smtp.example.org", n.Server );
		Assert.Equal( 2525, n.Port );
		Assert.Equal( "backup@example.org", n.EmailFrom );
		Assert.Equal( "mailer", n.SMTPUser );
		Assert.Equal( "pw", n.SMTPPassword );
	}

	[Fact]
	public void NotificationSettingsNeedAValidAddressAndTheFreeEditionAMailServer()
	{
		// Each call here is refused for a different reason, so by the end no email address has
		// been saved.
		Notification( "-P" );
		Assert.Contains( "RO", Output );
		Notification( "-dC", "Rex" );
		Assert.Contains( "My", Output );
		Notification( "-ML", "someone@example.org" );
		Assert.Contains( "RY", Output );
		Settings( false, "-qJ", "FREE" );
		Notification( "-ML", "rEx@example.org" );
		Assert.Contains( "Ry", Output );
		Assert.Null( ReadBack().NotificationSettings.Email );
	}

	[Fact]
	public void ResetSettingsDeletesTheDataFolderAndTheDatabase()
	{
		var db = Path.Combine( Folder( "db" ), EngineSettings.DATABASE_FILENAME );
		EngineSettings.Instance.DatabaseFilePath = Path.GetDirectoryName( db );
		EngineSettings.Save( false );
		File.WriteAllText( db, "history" );
		File.WriteAllText( Path.Combine( Folder( "Plans" ), "plan.xml" ), "<plan/>" );
		// The log writes into the data folder, so the reset has to delete that folder while the
		// log is still open.
		TordaFenLogger.LogFileName = EngineSettings.Instance.CommandLineLogFilePath;
		TordaFenLogger.Start( -1 );
		var reset = new ResetSettingsCommand();
		reset.CreateCommandWord();
		// An unknown option must not trigger the deletion.
		reset.ParseArguments( new[] { "-nosuch" } );
		Assert.True( File.Exists( db ) );
		reset = new ResetSettingsCommand();
		reset.ParseArguments( new[] { "-deleteSettingsOption" } );
		// Main's next log line, with the log's folder gone.
		Exception exit = Record.Exception( () => Log.InfoFormat( "CmdLine.ExitCommand" ) );
		TordaFenLogger.Stop();
		// Logging after the folder is gone must not throw.
		Assert.Null( exit );
		Assert.False( File.Exists( db ) );
		Assert.False( Directory.Exists( DataFolder ) );
	}

	[Fact]
	public void ShrinkCompactsTheHistoryDatabase()
	{
		var file = EngineSettings.CurrentDatabaseFilePath;
		using ( var connection = new DatabaseUtil( file ).Open() )
		using ( var command = connection.CreateCommand() )
		{
			// Inserting 2000 blobs of 1000 bytes and then deleting them leaves about 2 MB of free
			// pages, so the file stays large until it is compacted.
			command.CommandText = "CREATE TABLE t (x); WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 2000) INSERT INTO t SELECT zeroblob(1000) FROM n; DELETE FROM t;";
			command.ExecuteNonQuery();
		}
		long before = new FileInfo( file ).Length;
		var database = new DatabaseCommand();
		database.CreateCommandWord();
		database.Run( new[] { "-ShrinkOptionName" } );
		// Shrinking must cut the file to less than a tenth of its size, and the message must
		// report the original size.
		Assert.True( new FileInfo( file ).Length < before / 10 );
		Assert.Contains( "The history database is shrunk from " + before, Output );
	}

	[Fact]
	public void ShrinkWithoutADatabaseSaysSo()
	{
		var database = new DatabaseCommand();
		database.CreateCommandWord();
		database.Run( new[] { "-ShrinkOptionName" } );
		Assert.Contains( "There is no history database", Output );
		// When there is nothing to shrink, the command reports this instead of creating an empty
		// database.
		Assert.False( File.Exists( EngineSettings.CurrentDatabaseFilePath ) );
	}
}
