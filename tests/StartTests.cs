/*
 * Runs the built program under mono as a child process whose HOME is a fresh temporary folder,
 * then checks its output, exit code and log. The constructor creates that folder for each test and
 * Dispose deletes it with all the run wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// The program's start, run as a user runs it: mono on the exe, in a home folder of its own.
/// </summary>
public class StartTests : IDisposable
{
	private readonly string home = Path.Combine( Path.GetTempPath(), "torbero-start-" + Guid.NewGuid().ToString( "N" ) );

	public StartTests()
	{
		Directory.CreateDirectory( home );
	}

	public void Dispose()
	{
		Directory.Delete( home, true );
	}

	private int Start( out string output, params string[] args )
	{
		var exe = typeof( CommandBase ).Assembly.Location;
		// Arguments are joined unquoted, so one containing a space would arrive split.
		var info = new ProcessStartInfo( "mono", "\"" + exe + "\" " + string.Join( " ", args ) )
		{
			UseShellExecute = false,
			RedirectStandardOutput = true,
		};
		// With XDG_DATA_HOME removed, the program's data folder, and so its log, falls under this
		// HOME, where the first test reads the log.
		info.EnvironmentVariables[ "HOME" ] = home;
		info.EnvironmentVariables.Remove( "XDG_DATA_HOME" );
		using ( var process = Process.Start( info ) )
		{
			// Output is read to the end before waiting, so a full pipe cannot stall the child.
			output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return process.ExitCode;
		}
	}

	[Fact]
	public void UnlicensedStartListsTheReducedCommandsAndLogs()
	{
		string output;
		Assert.Equal( 1, Start( out output ) );
		Assert.Contains( "TorbeRo Backup command line started", output );
		Assert.Contains( "LicenseCommandName", output );
		Assert.Contains( "StatusAccountAlias", output );
		Assert.DoesNotContain( "RemoteRestoreCommand", output );
		Assert.DoesNotContain( "CachedString384", output );
		var log = File.ReadAllText( Path.Combine( home, ".local/share/TorbeRo.Backup/Logs/CommandLine.log" ) );
		Assert.Contains( "CmdLine.Start", log );
	}

	[Fact]
	public void UnknownWordIsReported()
	{
		string output;
		Start( out output, "nosuchcommand" );
		Assert.Contains( "Unexpected argument: nosuchcommand", output );
	}

	[Fact]
	public void SilentModeLeavesOutTheBannerAndRunsTheCommand()
	{
		string output;
		Start( out output, "LicenseCommandName", "-silentmode" );
		// The byte order mark and line breaks are trimmed so only the command's own text is
		// compared.
		Assert.Equal( "Not licensed", output.Trim( '\uFEFF', '\r', '\n' ) );
	}

	[Fact]
	public void SilentModeAloneLeavesTheCommandNoArgument()
	{
		string output;
		Start( out output, "Qk", "-silentmode" );
		Assert.Contains( "Options:", output );
		Assert.DoesNotContain( "TorbeRo Backup command line started", output );
	}
}
