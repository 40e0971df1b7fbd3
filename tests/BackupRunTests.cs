/*
 * BackupTest builds, for every test, a source tree, a local store folder and a cloud root whose
 * bucket1 folder serves as a bucket. It registers a folder account and an S3 account on them and
 * saves the settings. Its helpers save and run plans and read the store back: StoredFiles lists
 * keys in ordinal order, Versions narrows them to one source file, and ReadContent opens one
 * stored object. BackupRunTests drives the plan, one-off backup, list, prefix, delete and copy
 * commands as the entry point does.
 */
using System;
using System.IO;
using System.Linq;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Utils;
using TorbeRo.Base.Encryption;
using TorbeRo.Base.StreamImpl;
using Xunit;

/// <summary>
/// Base of the backup tests: a source folder (a.txt, b.log, c.tmp, sub/d.txt), a FileSystem account
/// "local" and a cloud-type account "cloud" (bucket1 of the stand-in), both with BackupPath host1.
/// </summary>
public abstract class BackupTest : CommandTest
{
	protected readonly string Source;
	protected readonly string Store;
	protected readonly string CloudRoot;
	protected readonly FileSystemConnection Local;
	protected readonly S3Connection Cloud;

	protected BackupTest()
	{
		Source = Folder( "source" );
		Directory.CreateDirectory( Path.Combine( Source, "sub" ) );
		File.WriteAllText( Path.Combine( Source, "a.txt" ), "alpha" );
		File.WriteAllText( Path.Combine( Source, "b.log" ), string.Join( "\n", Enumerable.Range( 0, 500 ) ) );
		File.WriteAllText( Path.Combine( Source, "c.tmp" ), "scratch" );
		File.WriteAllText( Path.Combine( Source, "sub", "d.txt" ), "delta" );
		Store = Folder( "store" );
		CloudRoot = Folder( "cloud" );
		Directory.CreateDirectory( Path.Combine( CloudRoot, "bucket1" ) );
		// Cloud accounts find their buckets as folders under this root, which is why the bucket1
		// folder is created just above.
		EngineSettings.Instance.CloudStorageRoot = CloudRoot;
		Local = new FileSystemConnection { DisplayName = "local", Path = Store, BackupPath = "host1" };
		Cloud = new S3Connection { DisplayName = "cloud", Bucket = "bucket1", BackupPath = "host1" };
		EngineSettings.Instance.Accounts.Add( Local );
		EngineSettings.Instance.Accounts.Add( Cloud );
		// Writes both accounts to the settings file before any test runs.
		EngineSettings.Save( true );
	}

	/// <summary>
	/// An encrypted, compressed plan of the source on the account that leaves out *.tmp.
	/// </summary>
	protected Plan SavePlan( string name, BaseConnection account )
	{
		var plan = new Plan
		{
			Name = name, ConnectionID = account.ID, UseCompression = true, UseEncryption = true,
			EncryptionPassword = "secret", EncryptionAlgorithm = EncryptionAlgorithm.AES256, EncryptionKeySize = 256
		};
		plan.Items.Add( Source );
		plan.BackupFilter.FilterType = FilterTypes.Exclude;
		plan.BackupFilter.Filters.Add( "*.tmp" );
		PlanManager.SavePlan( plan, true );
		return plan;
	}

	protected void RunPlan( Plan plan )
	{
		PlanManager.RunJob( plan, true );
	}

	/// <summary>
	/// The stored objects under the root, as '/'-separated paths relative to it.
	/// </summary>
	protected static string[] StoredFiles( string root )
	{
		// Ordinal ordering gives the same order on every platform, so tests can compare whole
		// arrays.
		return Directory.GetFiles( root, "*", SearchOption.AllDirectories )
			.Select( file => file.Substring( root.Length + 1 ).Replace( Path.DirectorySeparatorChar, '/' ) )
			.OrderBy( file => file, StringComparer.Ordinal ).ToArray();
	}

	/// <summary>
	/// The stored versions of the source file, as keys of the folder.
	/// </summary>
	protected string[] Versions( string root, string prefix, string sourceFile )
	{
		// A file's versions sit in a folder under the prefix, named by BackupStorage.KeyOf of the
		// source path. The trailing slash stops the key from matching a longer key that only
		// begins the same way.
		string fileKey = prefix + "/" + BackupStorage.KeyOf( Path.Combine( Source, sourceFile ) ) + "/";
		return StoredFiles( root ).Where( key => key.StartsWith( fileKey, StringComparison.Ordinal ) ).ToArray();
	}

	protected static string ReadContent( string storedFile, string password )
	{
		StoredVersionHeader header;
		// A null password reads unencrypted objects, as the one-off backup test does.
		using ( var reader = new StreamReader( StoredVersion.OpenContent( File.OpenRead( storedFile ), password, out header ) ) )
		{
			return reader.ReadToEnd();
		}
	}
}

/// <summary>
/// The jobs of running backups, browsing, deleting and migrating stored data, each through its
/// command as Main creates and calls it.
/// </summary>
public class BackupRunTests : BackupTest
{
	[Fact]
	public void StartingAPlanBacksUpTheFolderEncryptedAndCompressed()
	{
		Plan plan = SavePlan( "enc", Local );
		var command = new PlanManagementCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-CachedString410", "enc" } );
		PlanRunner.Wait( plan.ID );

		string[] stored = StoredFiles( Store );
		// Three stored objects, a.txt, b.log and sub/d.txt, with one version each; c.tmp is left
		// out by the plan's *.tmp filter.
		Assert.Equal( 3, stored.Length );
		Assert.DoesNotContain( stored, key => key.Contains( "c.tmp" ) );
		string a = Path.Combine( Store, Versions( Store, "TorbeRo_host1", "a.txt" ).Single() );
		Assert.Equal( "alpha", ReadContent( a, "secret" ) );
		Assert.Single( Versions( Store, "TorbeRo_host1", "sub/d.txt" ) );
		PlanStatus status = PlanStatus.Load( plan.ID );
		Assert.Equal( ExecutionStatus.Idle, status.Mode );
		Assert.Equal( 3, status.UploadedFileCount );
		Assert.Contains( "Backed up " + Path.Combine( Source, "b.log" ), File.ReadAllText( plan.GetLogFileName() ) );
	}

	[Fact]
	public void APlanOnACloudAccountWritesToItsBucketWithoutExcludedItems()
	{
		var plan = new Plan { Name = "cloud", ConnectionID = Cloud.ID };
		plan.Items.Add( Source );
		// ExcludedItems drops the sub folder, and with no filter c.tmp is kept, giving the three
		// names checked below.
		plan.ExcludedItems.Add( Path.Combine( Source, "sub" ) );
		PlanManager.SavePlan( plan, true );
		RunPlan( plan );

		string bucket = Path.Combine( CloudRoot, "bucket1" );
		// The segment before the last one in each key is the file name, so this maps stored keys
		// back to source names.
		Assert.Equal( new[] { "a.txt", "b.log", "c.tmp" }, StoredFiles( bucket ).Select( key => key.Split( '/' ).Reverse().ElementAt( 1 ) ).ToArray() );
		StoredVersionHeader header = StoredVersionHeader.Read( File.OpenRead( Path.Combine( bucket, Versions( bucket, "TorbeRo_host1", "a.txt" ).Single() ) ) );
		// This plan sets neither compression nor encryption, so the header shows both switched
		// off.
		Assert.False( header.IsCompressed || header.IsEncrypted );
		Assert.Equal( Path.Combine( Source, "a.txt" ), header.SourcePath );
	}

	[Fact]
	public void AOneOffBackupAppliesItsFiltersAndFolderExclusions()
	{
		var command = new BackupTask();
		command.CreateCommandWord();
		// With these arguments *.log and sub are left out, so the run stores only a.txt and c.tmp,
		// compressed but not encrypted, and readable with a null password.
		command.Run( new[] { "-VerifyOptionName", "local", "-CachedString397", Source, "-CachedString423", "*.log",
			"-CachedString419", "sub", "-CopyOptionName", "yes" } );

		string[] stored = StoredFiles( Store );
		Assert.Equal( new[] { "a.txt", "c.tmp" }, stored.Select( key => key.Split( '/' ).Reverse().ElementAt( 1 ) ).ToArray() );
		Assert.True( StoredVersionHeader.Read( File.OpenRead( Path.Combine( Store, stored[ 0 ] ) ) ).IsCompressed );
		Assert.Equal( "alpha", ReadContent( Path.Combine( Store, stored[ 0 ] ), null ) );
	}

	[Fact]
	public void BrowsingListsAFilesVersionsAndAFoldersContent()
	{
		Plan plan = SavePlan( "enc", Local );
		RunPlan( plan );
		// Changing a.txt between the two runs gives it a second version, which the listing reports
		// in its Info element.
		File.WriteAllText( Path.Combine( Source, "a.txt" ), "alpha, changed" );
		RunPlan( plan );

		CommandContext.IsStructuredOutput = true;
		var command = new BackupListCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-VerifyOptionName", "local", "-CachedString397", Path.Combine( Source, "a.txt" ), "-GetFilterArgKey", Source } );

		string xml = Output;
		Assert.Contains( "<Info>GetVersionsCountLabel2</Info>", xml );
		Assert.Contains( "<Info>GetFoldersCountLabel1GetFilesCountLabel2</Info>", xml );
		Assert.Contains( "<Name>sub</Name>", xml );
		Assert.Contains( "<IsEncrypted>true</IsEncrypted>", xml );
		// c.tmp never reached the store, so the listing must not name it.
		Assert.DoesNotContain( "c.tmp", xml );
	}

	[Fact]
	public void PrefixesAreTheBackupFoldersOfTheAccount()
	{
		RunPlan( SavePlan( "enc", Local ) );
		// Changing BackupPath before the second plan stores that plan under a second prefix; the
		// listing marks the current one, host2, as the default.
		Local.BackupPath = "host2";
		RunPlan( SavePlan( "enc2", Local ) );

		CommandContext.IsStructuredOutput = true;
		var command = new BackupPrefixesCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-VerifyOptionName", "local" } );

		Assert.Contains( "<Default>false</Default><Name>host1</Name>", Output.Replace( "\n", "" ).Replace( " ", "" ) );
		Assert.Contains( "<Default>true</Default><Name>host2</Name>", Output.Replace( "\n", "" ).Replace( " ", "" ) );
	}

	[Fact]
	public void DeletingRemovesEveryVersionOfAPathAFolderAndWildcardMatches()
	{
		Plan plan = SavePlan( "enc", Local );
		RunPlan( plan );
		File.WriteAllText( Path.Combine( Source, "a.txt" ), "alpha, changed" );
		RunPlan( plan );
		Assert.Equal( 2, Versions( Store, "TorbeRo_host1", "a.txt" ).Length );

		var command = new DeleteFilesCommand();
		command.CreateCommandWord();
		// One call mixes a single path, a wildcard, a missing path and a folder. Every existing
		// target loses all its versions, and the missing path only adds an error line.
		command.Run( new[] { "-VerifyOptionName", "local", "-path", Path.Combine( Source, "a.txt" ), "-wildcard", "*.log", "-path", "/no/such/file", "-path", Path.Combine( Source, "sub" ) } );

		Assert.Empty( StoredFiles( Store ) );
		// Four deletions: the two versions of a.txt, b.log and sub/d.txt.
		Assert.Equal( 4, Output.Split( '\n' ).Count( line => line.StartsWith( "File deleted: /TorbeRo_host1/" ) ) );
		Assert.Contains( "Unable get of this file or directory: /no/such/file", Output );
	}

	[Fact]
	public void MigrationCopiesTheStoredVersionsToAnotherBucket()
	{
		var plan = new Plan { Name = "cloud", ConnectionID = Cloud.ID };
		plan.Items.Add( Source );
		PlanManager.SavePlan( plan, true );
		RunPlan( plan );

		var command = new PlanCopyCommand();
		command.CreateCommandWord();
		// Copies the bucket1 versions into bucket2 under a new prefix; each key keeps everything
		// after the old prefix folder, and the contents stay byte-identical.
		command.Run( new[] { "-VerifyOptionName", "cloud", "-nb", "migrating", "-nc", "bucket2" } );

		string[] source = StoredFiles( Path.Combine( CloudRoot, "bucket1" ) );
		string[] copied = StoredFiles( Path.Combine( CloudRoot, "bucket2" ) );
		// The destination prefix is the format StringTable.Nz() gives, i.e. its key.
		Assert.Equal( source.Select( key => "Nz/" + key.Substring( "TorbeRo_host1/".Length ) ), copied );
		Assert.Equal( File.ReadAllBytes( Path.Combine( CloudRoot, "bucket1", source[ 0 ] ) ), File.ReadAllBytes( Path.Combine( CloudRoot, "bucket2", copied[ 0 ] ) ) );

		var again = new PlanCopyCommand();
		again.CreateCommandWord();
		// The second copy passes no -nc argument and is refused, so bucket2 still holds only the
		// four objects from the first copy.
		again.Run( new[] { "-VerifyOptionName", "cloud", "-nb", "elsewhere" } );
		Assert.Contains( "Nt", Output );
		Assert.Equal( 4, StoredFiles( Path.Combine( CloudRoot, "bucket2" ) ).Length );
	}
}
