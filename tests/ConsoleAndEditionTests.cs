/*
 * Covers the console settings, the master password, engine info, edition files and the restart
 * commands. Each is checked through Output and, where settings change, by reloading the settings
 * file. Console runs ConsoleManagementCommand, Edition passes its arguments to
 * AppCommandHandler.ParseArguments, and ConfigFile writes config text into the data folder. Tests
 * that write into the program folder delete their files in finally blocks, because later tests
 * share that folder.
 */
using System;
using System.IO;
using System.Threading;
using TorbeRo.Backup.Engine;
using Xunit;

/// <summary>
/// Console management and the master password, engine info, the edition commands and the restarts.
/// </summary>
public class ConsoleAndEditionTests : CommandTest
{
	/// <summary>
	/// Read once for the class; tests write their config and service files into this folder.
	/// </summary>
	private static readonly string ProgramFolder = EngineSettings.TordaFenFolder;

	private void Console( params string[] args )
	{
		var command = new ConsoleManagementCommand();
		command.CreateCommandWord();
		command.Run( args );
	}

	private void Edition( params string[] args )
	{
		var handler = new AppCommandHandler();
		handler.CreateCommandWord();
		handler.ParseArguments( args );
	}

	private string ConfigFile( string name, string text )
	{
		var file = Path.Combine( DataFolder, name );
		File.WriteAllText( file, text );
		return file;
	}

	[Fact]
	public void ConsoleAccessAndMasterPasswordAreStored()
	{
		// Turns the console off and sets abc as the master password, given once as the value and
		// once as its confirmation.
		Console( "-CachedString742", "false", "-PasswordOptionShortName", "abc", "-CachedString747", "abc" );
		Assert.Contains( "ConsoleDisabledMessage", Output );
		Assert.Contains( "PasswordSetMessage", Output );
		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		Assert.False( EngineSettings.Instance.AllowConsole );
		Assert.True( EngineSettings.Instance.IsMasterPasswordValid( "abc" ) );
		Assert.False( EngineSettings.Instance.IsMasterPasswordValid( "abd" ) );
	}

	[Fact]
	public void ChangingOrRemovingThePasswordNeedsTheCurrentOne()
	{
		// A password whose confirmation differs is refused.
		Console( "-PasswordOptionShortName", "abc", "-CachedString747", "abd" );
		Assert.Contains( "PasswordMismatchMessage", Output );
		Console( "-PasswordOptionShortName", "abc", "-CachedString747", "abc" );
		// Once a password exists, setting a new one without giving the current one is refused.
		Console( "-PasswordOptionShortName", "xyz", "-CachedString747", "xyz" );
		Assert.Contains( "PasswordRequiredForChange", Output );
		Console( "-CachedString744", "wrong", "-RemovePasswordOptionName" );
		Assert.Contains( "InvalidPasswordMessage", Output );
		Console( "-CachedString742", "maybe" );
		Assert.Contains( "InvalidBooleanValueMessage", Output );
		// None of the refused calls changed the stored password.
		Assert.True( EngineSettings.Instance.IsMasterPasswordValid( "abc" ) );
		Console( "-CachedString744", "abc", "-RemovePasswordOptionName" );
		Assert.Contains( "PasswordRemovedMessage", Output );
		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		// Removing the password leaves an empty string, not null.
		Assert.Equal( string.Empty, EngineSettings.Instance.MasterPassword );
	}

	[Fact]
	public void CommandsRefuseWithoutTheMasterPasswordWhenTheCommandLineNeedsIt()
	{
		Console( "-PasswordOptionShortName", "abc", "-CachedString747", "abc" );
		EngineSettings.Instance.UseMasterPasswordForCLI = true;
		EngineSettings.Save( false );
		var page = new SettingsPage();
		// With UseMasterPasswordForCLI on, the change requested by these arguments is refused
		// without the password and with a wrong one; only the right password lets it through,
		// which sets the logging level to NoLog.
		page.ApplyAdvancedMode( true, new[] { "-ab", "KT" } );
		Assert.EndsWith( "t" + Environment.NewLine, Output );
		new SettingsPage().ApplyAdvancedMode( true, new[] { "-ab", "KT", "-S", "nope" } );
		Assert.EndsWith( "T" + Environment.NewLine, Output );
		Assert.NotEqual( TorbeRo.Base.LoggingLevel.NoLog, EngineSettings.Instance.LoggingLevel );
		new SettingsPage().ApplyAdvancedMode( true, new[] { "-ab", "KT", "-S", "abc" } );
		Assert.Equal( TorbeRo.Base.LoggingLevel.NoLog, EngineSettings.Instance.LoggingLevel );
	}

	[Fact]
	public void EngineInfoOfTheManagedEditionShowsTheBuild()
	{
		LicenseData.Instance.DefaultProductID = "MANAGED";
		var info = new EngineInfoCommand();
		info.CreateCommandWord();
		info.Run( new[] { "-MC" } );
		Assert.Contains( "MANAGED", Output );
		Assert.Contains( "Mb" + Guid.Empty, Output );
	}

	[Fact]
	public void EditionFileStoresItsEditionAndChangesTheOfferedCommands()
	{
		// The default edition supports image-based backup; loading the FREE file turns that
		// support off.
		Assert.True( EditionInfo.SupportsImageBased() );
		Edition( "-CachedString397", ConfigFile( "free.xml", "<!-- Oa --><TordaFenBackupConfig><Edition>FREE</Edition></TordaFenBackupConfig>" ) );
		Assert.Contains( "Ob", Output );
		Assert.Equal( "FREE", LicenseData.Instance.DefaultProductID );
		Assert.False( EditionInfo.SupportsImageBased() );
		Assert.False( EditionInfo.IsFullVersion() );
		// After loading, the static config's Edition is null again while LicenseData holds FREE.
		Assert.Null( TorbeRo.Backup.Engine.Utils.TordaFenBackupConfig.Edition );
	}

	[Fact]
	public void EditionFileMustExistMatchAndNameAnEdition()
	{
		// Three refusals: a missing file, a file without the leading comment, and a file naming an
		// unknown edition. None of them sets a product ID.
		Edition( "-CachedString397", Path.Combine( DataFolder, "none.xml" ) );
		Assert.Contains( "CachedString734", Output );
		Edition( "-CachedString397", ConfigFile( "plain.xml", "<TordaFenBackupConfig><Edition>FREE</Edition></TordaFenBackupConfig>" ) );
		Assert.Contains( "OB", Output );
		Edition( "-CachedString397", ConfigFile( "gold.xml", "<!-- Oa --><TordaFenBackupConfig><Edition>GOLD</Edition></TordaFenBackupConfig>" ) );
		Assert.Contains( "MW", Output );
		Assert.Null( LicenseData.Instance.DefaultProductID );
	}

	[Fact]
	public void ManagedEditionTakesTheEditionOfTheProgramFolder()
	{
		// The config file goes into the program folder; the finally block deletes it and reloads
		// the config with null so later tests see no edition.
		var config = Path.Combine( ProgramFolder, TorbeRo.Backup.Engine.Utils.TordaFenBackupConfig.ConfigFileName );
		LicenseData.Instance.DefaultProductID = "MANAGED";
		File.WriteAllText( config, "<TordaFenBackupConfig><Edition>SystemImage</Edition></TordaFenBackupConfig>" );
		try
		{
			new AppCommandHandler().HandleArguments( new string[0] );
		}
		finally
		{
			File.Delete( config );
			TorbeRo.Backup.Engine.Utils.TordaFenBackupConfig.LoadConfig( null );
		}
		// The edition read from the program folder is written as DefaultProductID into the license
		// file in the data folder.
		Assert.Contains( "<DefaultProductID>SystemImage</DefaultProductID>", File.ReadAllText( Path.Combine( DataFolder, LicenseData.LicenseFileName ) ) );
	}

	[Fact]
	public void RestartOfTheRemoteManagementStopsTheServicesAndStartsItsOwn()
	{
		// Both services end up stopped, and Services.txt records a Running state for the
		// remote-management service.
		new AppCommandHandler().RestartRmService( new string[0] );
		Assert.False( DatabaseLock.IsServiceRunning( EngineSettings.ServiceName ) );
		Assert.False( DatabaseLock.IsServiceRunning( EngineSettings.RMServiceName ) );
		Assert.Contains( "Of=Running", File.ReadAllText( Path.Combine( DataFolder, "Services.txt" ) ) );
	}

	[Fact]
	public void RestartStartsTheInstalledServiceOrNothing()
	{
		var restart = new RestartAppCommand();
		restart.CreateCommandWord();
		// No service executable exists yet, so the restart prints nothing about restarting.
		restart.Run( new[] { "-RestartServiceAlias" } );
		Assert.DoesNotContain( "RestartingMessage", Output );
		var service = Path.Combine( ProgramFolder, EngineSettings.ServiceName + ".exe" );
		var started = Path.Combine( DataFolder, "started.txt" );
		// A shell script named as the service executable writes the arguments it receives to
		// started.txt, so the test can see what the restart passed.
		File.WriteAllText( service, "#!/bin/sh\necho \"$@\" > " + started + "\n" );
		try
		{
			Chmod( service );
			restart = new RestartAppCommand();
			restart.Run( new[] { "-RestartServiceAlias" } );
			Assert.Contains( "RestartingMessage", Output );
			// The service starts in another process, so the test polls for up to ten seconds until
			// the file has content.
			Assert.True( SpinWait.SpinUntil( () => File.Exists( started ) && File.ReadAllText( started ).Length > 0, 10000 ) );
			Assert.Equal( "RestartCommandLineFormat", File.ReadAllText( started ).Trim() );
		}
		finally
		{
			File.Delete( service );
		}
	}

	/// <summary>
	/// Marks the script executable, since on Unix Process.Start can only run a file that has the
	/// execute bit set.
	/// </summary>
	private static void Chmod( string file )
	{
		using ( var chmod = System.Diagnostics.Process.Start( "chmod", "+x \"" + file + "\"" ) )
			chmod.WaitForExit();
	}
}
