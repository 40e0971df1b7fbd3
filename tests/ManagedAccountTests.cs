/*
 * Runs the managed-service account commands after the stored product is switched to the managed
 * edition. Each test then reloads the engine settings from disk to check what the commands saved.
 * Edit runs a fresh EditMbsAccountCommand each time, so a later edit changes only what it passes
 * and keeps the stored sign-in. The managed service writes what it received to ManagedService.xml
 * in the data folder, and the tests read that file back.
 */
using System;
using System.IO;
using System.Linq;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using Xunit;

/// <summary>
/// The managed-service account jobs, in the managed edition the data folder's licence data names,
/// against the managed-service stand-in.
/// </summary>
public class ManagedAccountTests : CommandTest
{
	/// <summary>
	/// Every test starts with DefaultProductID set to MANAGED and saved, so commands that read the
	/// licence data from the data folder see the managed edition.
	/// </summary>
	public ManagedAccountTests()
	{
		LicenseData.Instance.DefaultProductID = "MANAGED";
		LicenseData.Instance.Save();
	}

	private void Edit( params string[] args )
	{
		var command = new EditMbsAccountCommand();
		command.CreateCommandWord();
		command.Run( args );
	}

	[Fact]
	public void EditSignsInAndStoresTheServicesStorageAccount()
	{
		Edit( "-mbsemail", "u@x.example", "-mbspassword", "pw" );
		Assert.Contains( Resources.Account_is_successfully_modified, Output );

		// Reloading from EngineSettings.FileName checks the saved file rather than the instance
		// held in memory.
		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		Assert.Equal( "u@x.example", EngineSettings.Instance.MBSUser );
		var storage = (SGConnection)EngineSettings.Instance.Accounts.Single();
		Assert.Equal( "mbs-u-x-example", storage.Bucket );
		Assert.True( storage.IsValid() );
		Assert.Contains( "first account: u@x.example", File.ReadAllText( Path.Combine( DataFolder, "ManagedService.xml" ) ) );

		// A later edit without credentials changes only the backup prefix and the SSL flag of the
		// single existing account.
		Edit( "-backupprefix", "pc9", "-ssl", "false" );
		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		Assert.Equal( "pc9", EngineSettings.Instance.Accounts.Single().BackupPath );
		Assert.False( EngineSettings.Instance.Accounts.Single().UseSSL );
	}

	[Fact]
	public void TheManagedEditorIsTypedWithTheEditAccountWordThatNoEarlierCommandTakes()
	{
		// The managed editor's word matches the name of EditAccountCommand's word, while
		// RestorePlanCommand's word does not accept it, so that command cannot take it.
		CommandOption word = new EditMbsAccountCommand().CreateCommandWord();
		Assert.True( word.IsCommand( new EditAccountCommand().CreateCommandWord().Name ) );
		Assert.False( new RestorePlanCommand().CreateCommandWord().IsCommand( word.Name ) );
	}

	[Fact]
	public void EditReportsMissingOrWrongCredentialsAndTheLicenceRefusal()
	{
		// An e-mail without a password throws ArgumentException with the resource message. The
		// successful sign-in that follows stores the credentials that the failing edits below must
		// leave unchanged.
		Assert.Equal( Resources.strUser_password_is_not_specified, Assert.Throws<ArgumentException>( () => Edit( "-mbsemail", "u@x.example" ) ).Message );
		Edit( "-mbsemail", "u@x.example", "-mbspassword", "pw" );

		Assert.Equal( "The user name or password is wrong.", Assert.Throws<Exception>( () => Edit( "-mbspassword", "bad" ) ).Message );
		// Both of these option sets are refused with the message F, which the test treats as the
		// licence refusal.
		Assert.Equal( "F", Assert.Throws<Exception>( () => Edit( "-A", "-C", "https://bridge.example/" ) ).Message );
		Assert.Equal( "F", Assert.Throws<Exception>( () => Edit( "-B" ) ).Message );
		// After the failures the saved password is still pw, so none of the failed edits wrote the
		// settings.
		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		Assert.Equal( "pw", EngineSettings.Instance.MBSPassword );
	}

	[Fact]
	public void AddOffersTheManagedStorageAndFoldersOnly()
	{
		var command = new AddAccountCommand();
		command.CreateCommandWord();
		// The account is created over two separate runs, the first passing credentials and the
		// second the storage and folder options. The storage account that results uses the bucket
		// derived from the e-mail.
		command.Run( new[] { "-CachedString122", "u@x.example", "-CachedString123", "pw" } );
		command = new AddAccountCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-CachedString121", "CachedString82", "-CachedString117", "Az", "-CachedString147", "c" } );

		Assert.Contains( Resources.Account_is_successfully_created, Output );
		Assert.Contains( "CachedString80", Output );
		Assert.Equal( "mbs-u-x-example", EngineSettings.Instance.Accounts.OfType<SGConnection>().Single().Bucket );
	}

	[Fact]
	public void AccountUpdateStopsUnlicensedAndTheUninstallNoticeReachesTheService()
	{
		var command = new AccountUpdateCommand();
		command.CreateCommandWord();
		// ParseArguments alone stops with NotActivated because nothing is licensed.
		// HandleArguments still sends the uninstall notice naming this machine, and that notice
		// appears in ManagedService.xml.
		command.ParseArguments( new string[0] );
		Assert.Contains( "NotActivated", Output );

		command.HandleArguments( new string[0] );
		Assert.Contains( "uninstall: " + Environment.MachineName, File.ReadAllText( Path.Combine( DataFolder, "ManagedService.xml" ) ) );
	}
}
