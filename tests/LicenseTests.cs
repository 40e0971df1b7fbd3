/*
 * Drives the licence commands and the command dispatcher while no licence is in place. Each test
 * checks the printed Output, whether a licence file exists in the data folder, and the licensed or
 * activated state afterwards. Every helper builds a fresh command, calls CreateCommandWord on it
 * and then runs it, and all the tests keep that order. Several tests run a command again with one
 * more option each time, so each assertion reaches the next check in turn.
 */
using System.IO;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using Xunit;

/// <summary>
/// The licence commands and the unlicensed start's dispatcher: the licence server's stand-in
/// refuses, so the program stays unlicensed and no key is stored.
/// </summary>
public class LicenseTests : CommandTest
{
	/// <summary>
	/// Sends the arguments through a new CommandDispatcher, whose first argument chooses the
	/// command by its word. CreateCommandWord is called before Dispatch, and the first argument of
	/// Dispatch is passed as null.
	/// </summary>
	private void Dispatch( params string[] args )
	{
		var dispatcher = new CommandDispatcher();
		dispatcher.CreateCommandWord();
		dispatcher.Dispatch( null, args );
	}

	/// <summary>
	/// Runs a fresh ListPathsCommand with the given options. The activation, trial and offline
	/// tests all go through this helper, so the messages they assert come from that command's Run.
	/// </summary>
	private void Activate( params string[] args )
	{
		var command = new ListPathsCommand();
		command.CreateCommandWord();
		command.Run( args );
	}

	/// <summary>
	/// Path of the licence file inside the test's data folder. The tests assert it is absent to
	/// show that a refused request stored nothing.
	/// </summary>
	private string LicenceFile { get { return Path.Combine( DataFolder, LicenseData.LicenseFileName ); } }

	[Fact]
	public void LicenceInfoReportsTheUnlicensedState()
	{
		var info = new LicenseInfoCommand();
		info.CreateCommandWord();
		info.Run( new string[0] );
		Assert.Contains( Resources.strNotLicensed, Output );
	}

	[Fact]
	public void LicenceInfoOfTheFreeEditionReportsFreeware()
	{
		// Setting DefaultProductID to FREE on the shared LicenseData instance switches the report
		// to the freeware text.
		LicenseData.Instance.DefaultProductID = "FREE";
		var info = new LicenseInfoCommand();
		info.Run( new string[0] );
		Assert.Contains( Resources.strFreewareMode, Output );
	}

	[Fact]
	public void ResetLicenceNeedsALicence()
	{
		var reset = new ResetLicenseCommand();
		reset.CreateCommandWord();
		reset.Run( new string[0] );
		// With no licence, the reset stops at its check: the requirement message appears and the
		// resetting text never does.
		Assert.Contains( "ResetRequiresLicense", Output );
		Assert.DoesNotContain( Resources.strResettingLicense, Output );
	}

	[Fact]
	public void RemoveStoresTheTrialActivationCode()
	{
		var remove = new RemoveCommand();
		remove.CreateCommandWord();
		// The code given after -Mo is written into the licence file as TrialActivationCode, yet
		// IsLicensed is still false afterwards.
		remove.Run( new[] { "-Mo", "TRIAL-42" } );
		Assert.Contains( "<TrialActivationCode>TRIAL-42</TrialActivationCode>", File.ReadAllText( LicenceFile ) );
		Assert.False( LicenseService<LicenseProduct>.IsLicensed() );
	}

	[Fact]
	public void KeyActivationIsRefusedAndNoKeyIsStored()
	{
		Activate( "-BJ", "user@example.org", "-Ml", "KEY-1" );
		Assert.Contains( Resources.strActivatingLicense, Output );
		Assert.Contains( "The licence server refused the request.", Output );
		Assert.False( File.Exists( LicenceFile ) );
		Assert.False( EditionInfo.IsActivated() );
	}

	[Fact]
	public void TrialRequestsAreCheckedThenRefused()
	{
		// Each run supplies what the previous one lacked: a missing address, then a malformed one,
		// then no -Mq value, then an unaccepted one. Each asserted message therefore belongs to
		// the next check, and only the complete request reaches the server and is refused.
		Activate( "-MN" );
		Assert.Contains( "MU", Output );
		Activate( "-MN", "-BJ", "not-an-address" );
		Assert.Contains( "Mu", Output );
		Activate( "-MN", "-BJ", "user@example.org" );
		Assert.Contains( "Mv", Output );
		Activate( "-MN", "-BJ", "user@example.org", "-Mq", "gold" );
		Assert.Contains( "MW", Output );
		Activate( "-MN", "-BJ", "user@example.org", "-Mq", "full" );
		Assert.Contains( Resources.strRequestingTrial, Output );
		Assert.Contains( "The licence server refused the request.", Output );
		Assert.False( File.Exists( LicenceFile ) );
	}

	[Fact]
	public void OfflineRequestPrintsWhatToSendAndTheResponseIsRefused()
	{
		// With -Mr, the complete trial request is printed as text, and the edition is upper-cased
		// on the way: full is shown as FULL.
		Activate( "-MN", "-BJ", "user@example.org", "-Mq", "full", "-Mr" );
		Assert.Contains( "Edition: FULL", Output );
		Assert.Contains( "Email: user@example.org", Output );
		// Without a value after the last option the command prints a message. With RESPONSE given,
		// it attempts offline activation, which is refused, and no licence file is written.
		Activate( "-CachedString397", "-BJ", "user@example.org", "-CachedString414" );
		Assert.Contains( "Mw", Output );
		Activate( "-CachedString397", "-BJ", "user@example.org", "-CachedString414", "RESPONSE" );
		Assert.Contains( Resources.strOfflineActivation, Output );
		Assert.Contains( "The licence server refused the request.", Output );
		Assert.False( File.Exists( LicenceFile ) );
	}

	[Fact]
	public void UnlicensedStartReachesEachCommand()
	{
		// Each dispatch picks a command by its first word and passes the remaining words as that
		// command's options. Together the calls show that every command is reachable before a
		// licence exists.
		Dispatch( "LicenseCommandName" );
		Assert.Contains( Resources.strNotLicensed, Output );
		Dispatch( "ResetCommandName" );
		Assert.Contains( "ResetRequiresLicense", Output );
		Dispatch( "mb", "-Mo", "T1" );
		Assert.Equal( "T1", LicenseData.Instance.TrialActivationCode );
		Dispatch( "MJ", "-BJ", "bad" );
		Assert.Contains( "Mu", Output );
		// This command changes the engine settings, and the test sees it through Proxer.UseDefault
		// becoming true.
		Dispatch( "Qk", "-Qo", "qu", "-ab", "KT" );
		Assert.True( EngineSettings.Instance.Proxer.UseDefault );
		Dispatch( "RemoteRestoreCommand" );
		Assert.Contains( "RemoteRestoreUsage", Output );
		// The status command writes its archive with its own extension rather than the .zip it was
		// given, so the check looks for status.ArchiveExtension.
		Dispatch( "StatusAccountAlias", "-OutputAlias", Path.Combine( DataFolder, "status.zip" ) );
		Assert.True( File.Exists( Path.Combine( DataFolder, "status.ArchiveExtension" ) ) );
	}

	[Fact]
	public void UnlicensedStartOfTheFreeEditionOffersNoLicenceCommands()
	{
		// Setting the product to FREE first removes the licence commands from the dispatcher. The
		// licence word then becomes an unexpected argument, and the listing with no arguments
		// leaves out the reset word.
		Dispatch( "Qk", "-qJ", "FREE" );
		Dispatch( "LicenseCommandName" );
		Assert.Contains( "Unexpected argument: LicenseCommandName", Output );
		Dispatch();
		Assert.Contains( "StatusAccountAlias", Output );
		Assert.DoesNotContain( "ResetCommandName", Output );
	}
}
