/*
 * Tests the status archive, the diagnostic mail, the log upload and the admin runner through their
 * commands. The constructor saves the engine settings and writes one log line, so every archive
 * has a settings file and a log to include. Zip checks the archive by its text, where its entry
 * names can be found.
 */
using System.IO;
using System.Text;
using System.Linq;
using TorbeRo.Backup.Engine;
using TorbeRo.Base;
using Xunit;

/// <summary>
/// The status archive, the diagnostic e-mail, the log upload and the admin runner.
/// </summary>
public class DiagnosticsTests : CommandTest
{
	public DiagnosticsTests()
	{
		// Saves the settings first so that enginesettings.xml exists on disk for the archives to
		// pick up.
		EngineSettings.Save( false );
		File.WriteAllText( Path.Combine( Folder( "Logs" ), "CommandLine.log" ), "a log line" );
	}

	private void Status( params string[] args )
	{
		var status = new StatusCommand();
		status.CreateCommandWord();
		status.ParseArguments( args );
	}

	/// <summary>
	/// The zip file's text, in which the names of its entries stand plain.
	/// </summary>
	private static string Zip( string file )
	{
		var text = Encoding.ASCII.GetString( File.ReadAllBytes( file ) );
		// Every zip file starts with the "PK" signature, so this rejects output that is not an
		// archive.
		Assert.StartsWith( "PK", text );
		return text;
	}

	[Fact]
	public void StatusWritesTheSettingsAndLogsArchive()
	{
		Status( "-OutputAlias", Path.Combine( DataFolder, "status.zip" ) );
		// The given name ends in .zip, yet the archive is read under the ArchiveExtension
		// extension, so the command replaces the extension.
		var archive = Path.Combine( DataFolder, "status.ArchiveExtension" );
		Assert.Contains( "StatusSavedMessage", Output );
		Assert.Contains( "enginesettings.xml", Zip( archive ) );
		Assert.Contains( "Logs/CommandLine.log", Zip( archive ) );
		// A second run onto the same path is refused instead of overwriting the file.
		Status( "-OutputAlias", Path.Combine( DataFolder, "status.zip" ) );
		Assert.Contains( "FileAlreadyExistsError", Output );

		// A bare file name is written in the current folder.
		var current = Directory.GetCurrentDirectory();
		// The finally block restores the working folder even when Status throws, so later tests
		// are not affected.
		Directory.SetCurrentDirectory( Folder( "here" ) );
		try
		{
			Status( "-OutputAlias", "bare.zip" );
		}
		finally
		{
			Directory.SetCurrentDirectory( current );
		}
		Assert.Contains( "enginesettings.xml", Zip( Path.Combine( DataFolder, "here", "bare.ArchiveExtension" ) ) );
	}

	[Fact]
	public void StatusNeedsAnExistingFolder()
	{
		Status( "-OutputAlias", Path.Combine( DataFolder, "none", "status.zip" ) );
		Assert.Contains( "DirectoryNotFoundError", Output );
		// A path that ends in a separator under a missing folder is treated as a folder and also
		// fails as not found.
		Status( "-OutputAlias", Path.Combine( DataFolder, "none" ) + "/" );
		Assert.Contains( "DirectoryNotFoundError", Output );
		Status( "-OutputAlias", " " );
		Assert.Contains( "OutputPathEmptyError", Output );
		// An existing folder as the output gets exactly one file written inside it.
		Status( "-OutputAlias", Folder( "out" ) );
		Assert.Single( Directory.GetFiles( Path.Combine( DataFolder, "out" ) ) );
	}

	[Fact]
	public void DiagnosticMailGoesToThePickupFolderWithTheArchive()
	{
		var sender = new DiagnosticEmailSender();
		sender.CreateCommandWord();
		// An address that is not valid is rejected with a message that quotes it.
		sender.ParseArguments( new[] { "-email", "nobody" } );
		Assert.Contains( "'nobody' is none", Output );
		sender = new DiagnosticEmailSender();
		sender.ParseArguments( new[] { "-email", "me@example.org", "-message", "Backups fail" } );
		// Single requires exactly one mail in the pickup folder, so the rejected attempt wrote
		// nothing.
		var mail = File.ReadAllText( Directory.GetFiles( EmailSender.PickupFolder ).Single() );
		Assert.Contains( "To: " + EngineSettings.SupportEmail, mail );
		Assert.Contains( "Reply-To: me@example.org", mail );
		Assert.Contains( "Backups fail", mail );
		Assert.Contains( "application/zip", mail );
	}

	[Fact]
	public void LogsAreUploadedNamedForTheCase()
	{
		var uploader = new SupportLogUploader();
		uploader.CreateCommandWord();
		// An option with no value after it is refused with a message that names the option.
		uploader.ParseArguments( new[] { "-ticket" } );
		Assert.Contains( "Option -ticket needs a value", Output );
		uploader = new SupportLogUploader();
		uploader.ParseArguments( new[] { "-ticket", "4711" } );
		var upload = Directory.GetFiles( SupportUpload.Folder ).Single();
		// The uploaded file name starts with the given value followed by an underscore.
		Assert.StartsWith( "4711_", Path.GetFileName( upload ) );
		Assert.Contains( "Logs/CommandLine.log", Zip( upload ) );
	}

	[Fact]
	public void AdminRunsTheCommandInANewProcessOnTheSameSettings()
	{
		var admin = new AdminCommandRunner();
		admin.CreateCommandWord();
		admin.Run( new[] { "-S", "x" } );
		Assert.Contains( "Give the command to run with -command.", Output );
		admin = new AdminCommandRunner();
		// The command runs in a child process. Its nonzero exit code is reported, and reloading
		// from the settings file reads what that process left on disk.
		admin.Run( new[] { "-command", "Qk -ab KT" } );
		Assert.Contains( "The command ended with exit code 1.", Output );
		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		Assert.Equal( LoggingLevel.NoLog, EngineSettings.Instance.LoggingLevel );
	}
}
