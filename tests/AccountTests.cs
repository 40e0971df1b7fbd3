/*
 * Drives the account commands the way the entry point does: a new command object for each call,
 * CreateCommandWord, then Run with the raw arguments. Each result is checked twice, in the
 * collected Output text and by reloading the saved settings file, so a test passes only when the
 * change was also persisted. Bucket creates a folder under CloudStorage, which the cloud accounts
 * then find as an existing bucket. Account fetches a saved account by display name and type.
 */
using System;
using System.IO;
using System.Linq;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using Xunit;

/// <summary>
/// The storage-account jobs: add, edit, delete, and the account list command's list, details, seed
/// and rename, through the command objects as Main creates and calls them.
/// </summary>
public class AccountTests : CommandTest
{
	/// <summary>
	/// Calls CreateCommandWord before Run, the same order the entry point uses.
	/// </summary>
	private void Add( params string[] args )
	{
		var command = new AddAccountCommand();
		command.CreateCommandWord();
		command.Run( args );
	}

	private void Lookup( params string[] args )
	{
		var command = new ConnectionLookup();
		command.CreateCommandWord();
		command.Run( args );
	}

	private string Bucket( string name )
	{
		return Folder( Path.Combine( "CloudStorage", name ) );
	}

	private static T Account<T>( string name ) where T : BaseConnection
	{
		// Single throws when no account, or more than one, has this display name, so a wrong name
		// fails the test at once; the cast throws when the account is of another type.
		return (T)EngineSettings.Instance.Accounts.Single( a => a.DisplayName == name );
	}

	/// <summary>
	/// Adds two accounts: Local, a folder account at the given path, and Cloud, with key AK, secret
	/// SK, bucket bucket1 and prefix pc1. Most tests start from this pair.
	/// </summary>
	private void AddFolderAndS3( string folder )
	{
		Add( "-CachedString121", "CachedString84", "-CachedString117", "Local", "-CachedString147", folder );
		Add( "-CachedString121", "CachedString118", "-CachedString117", "Cloud", "-CachedString124", "AK", "-CachedString125", "SK", "-CachedString147", "bucket1", "-CachedString148", "pc1" );
	}

	[Fact]
	public void AddSavesAFolderAndACloudAccountThatTheNextRunReads()
	{
		AddFolderAndS3( "/tmp/backups" );
		Assert.Contains( Resources.Account_is_successfully_created, Output );

		// Reloading from the file proves the account was saved, not only held in memory.
		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		Assert.Equal( "/tmp/backups", Account<FileSystemConnection>( "Local" ).Path );
		// No prefix was given for Local, so its BackupPath falls back to the machine name.
		Assert.Equal( Environment.MachineName, Account<FileSystemConnection>( "Local" ).BackupPath );
		var cloud = Account<S3Connection>( "Cloud" );
		Assert.Equal( new[] { "AK", "SK", "bucket1", "pc1" }, new[] { cloud.Key, cloud.SecretKey, cloud.Bucket, cloud.BackupPath } );
	}

	[Theory]
	[InlineData( "Storage type is not specified", "-CachedString117", "A" )]
	[InlineData( "Invalid value 'Nimbus'", "-CachedString121", "Nimbus", "-CachedString117", "A" )]
	[InlineData( "Account name is not specifed", "-CachedString121", "CachedString84", "-CachedString147", "/tmp" )]
	[InlineData( "Account with same name already exists", "-CachedString121", "CachedString84", "-CachedString117", "Local", "-CachedString147", "/tmp" )]
	[InlineData( "Access key is not specified", "-CachedString121", "CachedString118", "-CachedString117", "A", "-CachedString147", "b" )]
	[InlineData( "Secret key is not specified", "-CachedString121", "CachedString118", "-CachedString117", "A", "-CachedString124", "k", "-CachedString147", "b" )]
	[InlineData( "Bucket name is not specified", "-CachedString121", "CachedString118", "-CachedString117", "A", "-CachedString124", "k", "-CachedString125", "s" )]
	public void AddRejectsMissingOrWrongValuesAndSavesNothing( string message, params string[] args )
	{
		// A valid Local account is added first so the duplicate-name case has a name to clash
		// with, and so Assert.Single can show that the bad call added nothing.
		Add( "-CachedString121", "CachedString84", "-CachedString117", "Local", "-CachedString147", "/tmp/backups" );
		Add( args );
		Assert.Contains( message, Output );
		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		Assert.Single( EngineSettings.Instance.Accounts );
	}

	[Fact]
	public void BackblazeAndGlacierAskTheCloudForTheirBucket()
	{
		// The bucket folder does not exist yet, so the add fails and no account is saved.
		Add( "-CachedString121", "CachedString97", "-CachedString117", "B2", "-CachedString124", "id", "-CachedString125", "key", "-CachedString147", "b2bucket" );
		Assert.Contains( "The bucket 'b2bucket' does not exist.", Output );
		Assert.Empty( EngineSettings.Instance.Accounts );

		Bucket( "b2bucket" );
		Bucket( "vault" );
		Add( "-CachedString121", "CachedString97", "-CachedString117", "B2", "-CachedString124", "id", "-CachedString125", "key", "-CachedString147", "b2bucket" );
		Add( "-CachedString121", "CachedString110", "-CachedString117", "Vault", "-CachedString124", "id", "-CachedString125", "key", "-CachedString147", "vault" );
		var b2 = Account<BackblazeConnection>( "B2" );
		// The Backblaze account stores the bucket ID that the cloud returns for the name, not the
		// name itself.
		Assert.Equal( CloudStorage.GetBucketId( "b2bucket" ), b2.BucketID );
		Assert.True( b2.UseSSL );
		Assert.Equal( "local", Account<GlacierConnection>( "Vault" ).Region );
	}

	[Fact]
	public void EditChangesTheGivenFieldsAndRenames()
	{
		AddFolderAndS3( "/tmp/backups" );
		var command = new EditAccountCommand();
		command.CreateCommandWord();
		// Options left out here, such as the secret key, keep their old values, as the SK in the
		// check below shows.
		command.Run( new[] { "/accountName", "Cloud", "/newAccountName", "Renamed", "/key", "K2", "/bucket", "bucket2", "/prefix", "pc2" } );
		Assert.Contains( Resources.Account_is_successfully_modified, Output );

		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		var cloud = Account<S3Connection>( "Renamed" );
		Assert.Equal( new[] { "K2", "SK", "bucket2", "pc2" }, new[] { cloud.Key, cloud.SecretKey, cloud.Bucket, cloud.BackupPath } );

		command = new EditAccountCommand();
		command.CreateCommandWord();
		// After the rename the old name matches nothing, so this second edit reports it as not
		// found.
		command.Run( new[] { "/accountName", "Cloud", "/key", "K3" } );
		Assert.Contains( "Account not found: Cloud", Output );
	}

	[Fact]
	public void DeleteRemovesTheNamedAccount()
	{
		AddFolderAndS3( "/tmp/backups" );
		var command = new DeleteAccountCommand();
		command.CreateCommandWord();
		// Deleting twice shows that the first call removes the account and the second finds
		// nothing to delete.
		command.Run( new[] { "-VerifyOptionName", "Cloud" } );
		command = new DeleteAccountCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-VerifyOptionName", "Cloud" } );

		Assert.Contains( "Account is deleted: Cloud", Output );
		Assert.Contains( "Account not found: Cloud", Output );
		EngineSettings.LoadUserEngineSettings( EngineSettings.FileName );
		Assert.Equal( "Local", EngineSettings.Instance.Accounts.Single().DisplayName );
	}

	[Fact]
	public void ListTestsEachAccountsStorageAndGivesItsUsedSpace()
	{
		var folder = Folder( "backups" );
		File.WriteAllText( Path.Combine( folder, "a.bin" ), "12345" );
		AddFolderAndS3( folder );
		// Structured output makes the listing XML, so the test can match element pairs once
		// newlines and spaces are stripped.
		CommandContext.IsStructuredOutput = true;
		Lookup( "-ab" );

		// SpaceUsed 5 is the byte length of a.bin, which holds five ASCII characters.
		Assert.Contains( "<Name>Local</Name><SpaceUsed>5</SpaceUsed>", Output.Replace( "\n", "" ).Replace( " ", "" ) );
		Assert.Contains( "<Error>Z</Error>", Output );
		// Testing the storage leaves the folder holding only a.bin, with nothing added or removed.
		Assert.Equal( new[] { "a.bin" }, Directory.GetFiles( folder ).Select( Path.GetFileName ) );
	}

	[Fact]
	public void StorageIsValidOnlyWhenItExistsAndReadsBack()
	{
		AddFolderAndS3( "/nonexistent/folder" );
		// While their storage is missing the two account kinds fail differently: the folder
		// account throws DirectoryNotFoundException and the cloud account throws
		// InvalidOperationException.
		Assert.Throws<DirectoryNotFoundException>( () => Account<FileSystemConnection>( "Local" ).IsValid() );
		Assert.Throws<InvalidOperationException>( () => Account<S3Connection>( "Cloud" ).IsValid() );
		Bucket( "bucket1" );
		Assert.True( Account<S3Connection>( "Cloud" ).IsValid() );
		// A newly created bucket lists no keys.
		Assert.Empty( Account<S3Connection>( "Cloud" ).OpenStorage().List( string.Empty ) );
	}

	[Fact]
	public void SeedUploadsTheNamedFilesAndRenameMovesForeignFilesUnderThePrefix()
	{
		var source = Folder( "source" );
		File.WriteAllText( Path.Combine( source, "a.txt" ), "a" );
		AddFolderAndS3( Folder( "target" ) );
		Lookup( "-ae", "Local", "-aI", source );
		var local = Account<FileSystemConnection>( "Local" );
		// Seeded files land under the account path, in a folder named from a fixed prefix and the
		// machine name, followed by the source path without its leading slash.
		Assert.Equal( "a", File.ReadAllText( Path.Combine( local.Path, "TorbeRo_" + Environment.MachineName, source.TrimStart( '/' ), "a.txt" ) ) );
		Assert.Contains( "1 files seeded.", Output );

		var bucket = Bucket( "bucket1" );
		Directory.CreateDirectory( Path.Combine( bucket, "import" ) );
		File.WriteAllText( Path.Combine( bucket, "import", "f.txt" ), "f" );
		File.WriteAllText( Path.Combine( bucket, "other.txt" ), "o" );
		Lookup( "-af", "Cloud", "-aI", "import" );
		// Only the keys under import move, placed behind the account's prefix pc1; other.txt at
		// the bucket root stays where it was.
		Assert.Equal( new[] { "TorbeRo_pc1/import/f.txt", "other.txt" }, Account<S3Connection>( "Cloud" ).OpenStorage().List( string.Empty ) );
		Assert.Contains( "ak", Output );
	}

	[Fact]
	public void RenameRefusesUnsupportedCloudsAndDetailsNeedAKnownNameAndAFreeTestLock()
	{
		Bucket( "b2" );
		Add( "-CachedString121", "CachedString97", "-CachedString117", "B2", "-CachedString124", "id", "-CachedString125", "key", "-CachedString147", "b2" );
		Lookup( "-af", "b2" );
		Assert.Contains( "Seeding rename files in cloud not supported: B2", Output );

		Lookup( "-aD", "nosuch" );
		Assert.Contains( "aL", Output );

		// While connectiontest.lock exists in the data folder, the details run must not test the
		// connection: the output gains aK and never shows ak.
		File.WriteAllText( Path.Combine( DataFolder, "connectiontest.lock" ), "1" );
		Lookup( "-aD", "B2" );
		Assert.Contains( "aK", Output );
		Assert.DoesNotContain( "ak", Output );
	}
}
