/*
 * Exercises the network-credential commands and the machine-name migration job, building each one
 * fresh, giving it its command word and running it with arguments. Shares reloads the saved engine
 * settings and turns each stored share into text, so the assertions compare what was written to
 * disk. Tests that need starting credentials add them to EngineSettings.Instance and save before
 * any command runs.
 */
using System;
using System.IO;
using System.Linq;
using TorbeRo.Backup.Engine;
using TorbeRo.Client.Options;
using Xunit;

/// <summary>
/// The network-credential jobs (add, delete, list with its share test) and the machine-name
/// migration, through the command objects as Main creates and calls them.
/// </summary>
public class NetworkCredentialsTests : CommandTest
{
	private void Add( params string[] args )
	{
		var command = new AddNetworkCredentialsCommand();
		command.CreateCommandWord();
		command.Run( args );
	}

	private void Delete( params string[] args )
	{
		var command = new DeleteNetworkCredentialsCommand();
		command.CreateCommandWord();
		command.Run( args );
	}

	/// <summary>
	/// Reloads from EngineSettings.FileName so the result reflects the saved file. Each entry is
	/// the share, a space and the login, for example "d dave".
	/// </summary>
	private static string[] Shares()
	{
		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		return EngineSettings.Instance.NetworkShares.Select( s => s.Share + " " + s.Login ).ToArray();
	}

	[Fact]
	public void AddStoresTheShareOnceAndReplacesItsLogin()
	{
		// The second path has no leading backslashes and ends with one, yet it is treated as the
		// same share, so alice replaces bob's login. The third share, given no password, gets the
		// password validation message and is never stored.
		Add( "-NetworkPathName", @"\\nas\backup", "-LoginName", "bob", "-PasswordName", "pw" );
		Add( "-NetworkPathName", @"nas\backup\", "-LoginName", "alice", "-PasswordName", "pw2" );
		Add( "-NetworkPathName", @"\\nas\other", "-LoginName", "carol" );

		Assert.Contains( @"Credentials added: CachedString511nas\backup", Output );
		Assert.Contains( @"Credentials replased: CachedString511nas\backup", Output );
		Assert.Contains( "Validation password", Output );
		Assert.Equal( new[] { @"CachedString511nas\backup alice" }, Shares() );
	}

	[Fact]
	public void DeleteRemovesByShareByLoginByPairOrAll()
	{
		// Five shares are seeded from share-login pairs split on the space; bob owns two of them.
		EngineSettings.Instance.NetworkShares.AddRange( new[] { "a bob", "b bob", "c carol", "d dave", "e erin" }.Select( t => new NetworkCredentialsSettings { Share = t.Split( ' ' )[ 0 ], Login = t.Split( ' ' )[ 1 ] } ) );
		EngineSettings.Save( false );

		Delete( "-name", "a" );
		Delete( "-login", "carol" );
		// Paired values come two at a time, share and then login, so this removes b with bob and e
		// with erin. After a goes by name and c by carol's login, only d dave is left. The unknown
		// login is reported, but every pair here matches, so the pair message never appears.
		Delete( "-nameAndLogin", "b", "-nameAndLogin", "bob", "-nameAndLogin", "e", "-nameAndLogin", "erin" );
		Delete( "-login", "nobody" );
		Assert.Equal( new[] { "d dave" }, Shares() );
		Assert.Contains( "Credentials login not found: nobody", Output );
		Assert.DoesNotContain( "Credentials pair path and login not found", Output );

		// -all empties the list whatever entries remain.
		Delete( "-all" );
		Assert.Empty( Shares() );
	}

	[Fact]
	public void ListTestsEachShareAgainstItsPath()
	{
		// The first share is an existing folder, the second a path beside it that does not exist,
		// and the third an address with no such share, so one test succeeds and two fail.
		var share = Folder( "share" );
		EngineSettings.Instance.NetworkShares.Add( new NetworkCredentialsSettings { Share = share, Login = "carol", Password = "x" } );
		EngineSettings.Instance.NetworkShares.Add( new NetworkCredentialsSettings { Share = share + "-gone", Login = "dave", Password = "x" } );
		EngineSettings.Instance.NetworkShares.Add( new NetworkCredentialsSettings { Share = @"\\127.0.0.1\nothing", Login = "erin", Password = "x" } );
		EngineSettings.Save( false );

		var command = new NetworkCredentialsListCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-MN" } );

		var lines = Output.Split( '\n' );
		// The success text is looked for two lines after the first line that names share. Because
		// share-gone also contains share, that first line is the existing folder's only because it
		// was added first. Each failed share adds one warning to ErrorOutput.
		Assert.Contains( "Credentials share is available", lines.SkipWhile( l => !l.Contains( share ) ).ElementAt( 2 ) );
		Assert.Equal( 2, lines.Count( l => l.Contains( "Credentials share is not available" ) ) );
		Assert.Contains( "cannot be reached", Output );
		Assert.Equal( 2, CommandContext.ErrorOutput.Warnings.Count );
	}

	[Fact]
	public void MigrationRepointsTheAccountsOfASettingsFileToThisMachine()
	{
		// The old settings file holds one file-system account whose BackupPath is OLDPC.
		var file = Path.Combine( Folder( "old" ), "settings.xml" );
		File.WriteAllText( file, "<?xml version=\"1.0\"?><EngineSettings xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Accounts>"
			+ "<BaseConnection xsi:type=\"FileSystemConnection\"><DisplayName>Old</DisplayName><BackupPath>OLDPC</BackupPath><Path>/x</Path></BaseConnection>"
			+ "</Accounts></EngineSettings>" );
		Func<string[], string> run = args =>
		{
			var command = new MachineNameMigrationJob();
			command.CreateCommandWord();
			command.Run( args );
			return File.ReadAllText( file );
		};

		// A missing file only produces a message. The real file without the last option is left
		// exactly as it was, and adding that option rewrites BackupPath to this machine's name.
		run( new[] { "-CachedString397", file + ".missing" } );
		Assert.Contains( "CachedString734", Output );
		var original = File.ReadAllText( file );
		Assert.Equal( original, run( new[] { "-CachedString397", file } ) );
		Assert.Contains( "CachedString736", Output );
		Assert.Contains( "<BackupPath>" + Environment.MachineName + "</BackupPath>", run( new[] { "-CachedString397", file, "-CachedString729" } ) );
		Assert.Contains( "CachedString735", Output );
	}
}
