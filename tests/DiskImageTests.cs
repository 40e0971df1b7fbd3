/*
 * Builds two virtual disks with DiscUtils, an MBR VHD and a raw GPT image, plus a local
 * file-system account, then tests the disk-image commands and plans on them. DiskImageTest
 * prepares everything in its constructor and offers CreateAndRun to make and run an image plan.
 * Stored lists a plan's stored files, and Blocks reads the block list of one stored disk version.
 * DiskImageRestoreTests adds a full and an incremental backup in its constructor, so every restore
 * test has two points in time to choose from. EncryptedFileSplitTests checks by hand the stored
 * format of an encrypted file backup.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using TorbeRo.Backup.DiskImage.data;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.DiskImage;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Base;
using TorbeRo.Base.StreamImpl;
using TorbeRo.Client.Chunks;
using Xunit;
using VolumeInfo = TorbeRo.Backup.DiskImage.data.VolumeInfo;

/// <summary>
/// Base of the disk-image tests: the machine's disks (the data folder's Disks folder) are an MBR VHD
/// (signature 0x1234ABCD: an active 4 MB NTFS volume "System" with docs/a.txt, and a Linux
/// partition) and a raw GPT disk (an EFI system partition, a 3 MB NTFS volume "Data" and an
/// unformatted basic-data partition); a FileSystem account "local" with BackupPath host1.
/// </summary>
public abstract class DiskImageTest : CommandTest
{
	/// <summary>
	/// Written as the MBR disk's signature and used as the first field of MbrDiskId, so the tests
	/// can name that disk without reading it back.
	/// </summary>
	protected const int Signature = 0x1234ABCD;
	protected readonly string Disks;
	protected readonly string Store;
	protected readonly FileSystemConnection Local;

	protected DiskImageTest()
	{
		// Runs before any disk is built or plan created, together with the advanced option set
		// next.
		AppInitializer.Initialize();
		AdvancedOptions.Instance.DoNotDecompressDecrypt = false;
		Disks = Folder( "Disks" );
		// Ownership.None leaves the file stream to its own using block. The disk is 6 MB. Its
		// first partition is 4 MB, marked active and formatted NTFS. The second covers sectors
		// 10240–11263, which is 512 KB starting at 5 MB, past the NTFS volume.
		using ( var file = File.Create( Path.Combine( Disks, "disk0.vhd" ) ) )
		using ( var disk = DiscUtils.Vhd.Disk.InitializeDynamic( file, Ownership.None, 6 * 1024 * 1024 ) )
		{
			BiosPartitionTable table = BiosPartitionTable.Initialize( disk );
			table.Create( 4 * 1024 * 1024, WellKnownPartitionType.WindowsNtfs, true );
			table.CreatePrimaryBySector( 10240, 11263, 0x83, false );
			disk.Signature = Signature;
			// The first physical volume is the NTFS partition. Disposing the file system before
			// the disk writes it out.
			using ( NtfsFileSystem ntfs = NtfsFileSystem.Format( new VolumeManager( disk ).GetPhysicalVolumes()[ 0 ], "System" ) )
			{
				ntfs.CreateDirectory( "docs" );
				WriteFile( ntfs, "docs\\a.txt", 3 );
			}
		}
		using ( var file = File.Create( Path.Combine( Disks, "disk1.img" ) ) )
		using ( var disk = DiscUtils.Raw.Disk.Initialize( file, Ownership.None, 7 * 1024 * 1024 ) )
		{
			// A 7 MB raw GPT disk: sectors 2048–4095 (1 MB), 4096–10239 (3 MB, 6144 sectors), then
			// the rest up to the last usable sector. Only the second partition, index 1, is
			// formatted.
			GuidPartitionTable table = GuidPartitionTable.Initialize( disk );
			table.Create( 2048, 4095, GuidPartitionTypes.EfiSystem, 0, "EFI system partition" );
			table.Create( 4096, 10239, GuidPartitionTypes.WindowsBasicData, 0, "Data" );
			table.Create( 10240, table.LastUsableSector, GuidPartitionTypes.WindowsBasicData, 0, "Spare" );
			NtfsFileSystem.Format( new VolumeManager( disk ).GetPhysicalVolumes()[ 1 ], "Data" ).Dispose();
		}
		Store = Folder( "store" );
		// The account must be in the settings and saved, because commands and plans find it by
		// display name or ID.
		Local = new FileSystemConnection { DisplayName = "local", Path = Store, BackupPath = "host1" };
		EngineSettings.Instance.Accounts.Add( Local );
		EngineSettings.Save( true );
	}

	/// <summary>
	/// Writes size bytes whose values are i × 7 cut to a byte, so the content is the same on every
	/// run: size 3 writes 0, 7, 14.
	/// </summary>
	protected static void WriteFile( NtfsFileSystem ntfs, string path, int size )
	{
		using ( Stream stream = ntfs.OpenFile( path, FileMode.Create ) )
		{
			stream.Write( Enumerable.Range( 0, size ).Select( i => (byte)( i * 7 ) ).ToArray(), 0, size );
		}
	}

	/// <summary>
	/// Writes a file of the size to the NTFS volume of the MBR disk.
	/// </summary>
	protected void ChangeSystemVolume( string path, int size )
	{
		// Opens the VHD read-write and writes to its first physical volume, the NTFS partition.
		// The next backup run then sees changed blocks.
		using ( VirtualDisk disk = VirtualDisk.OpenDisk( Path.Combine( Disks, "disk0.vhd" ), FileAccess.ReadWrite ) )
		using ( var ntfs = new NtfsFileSystem( new VolumeManager( disk ).GetPhysicalVolumes()[ 0 ].Open() ) )
		{
			WriteFile( ntfs, path, size );
		}
	}

	protected void Create( params string[] args )
	{
		var command = new CreateImagePlanCommand();
		command.CreateCommandWord();
		command.Run( args );
	}

	protected BackupDiskImagePlan CreateAndRun( int runs, params string[] more )
	{
		// Always names the plan img on the local account. Extra options go after the fixed ones.
		Create( new[] { "-VerifyOptionName", "local", "-CachedString169", "img" }.Concat( more ).ToArray() );
		var plan = (BackupDiskImagePlan)PlanManager.FindPlan( "img" );
		for ( int run = 0; run < runs; run++ )
		{
			PlanManager.RunJob( plan, true );
			// Each run must end without an error in its saved status, otherwise the test stops
			// here.
			Assert.Null( PlanStatus.Load( plan.ID ).Error );
			// The pause puts each run in a later second than the one before.
			System.Threading.Thread.Sleep( 1100 );
		}
		return plan;
	}

	/// <summary>
	/// The stored versions of the plan's file ("backup.xml" or a disk id), oldest first.
	/// </summary>
	protected string[] Stored( BackupDiskImagePlan plan, string file )
	{
		// A missing folder gives an empty array instead of throwing, so tests can assert that
		// everything was deleted.
		string folder = Path.Combine( Store, "TorbeRo_host1", DiskImageStore.Root, plan.ID.ToString(), file );
		return Directory.Exists( folder ) ? Directory.GetFiles( folder ).OrderBy( name => name, StringComparer.Ordinal ).ToArray() : new string[ 0 ];
	}

	/// <summary>
	/// The blocks (offset, length) of a stored disk version.
	/// </summary>
	protected static Tuple<long, int>[] Blocks( string storedFile )
	{
		StoredVersionHeader header;
		// Opens the stored version without a password and checks the magic. It then skips four
		// header fields and reads records of an Int64 offset, an Int32 length and that many bytes.
		// A negative offset ends the list, so an unchanged disk gives an empty array.
		using ( var reader = new BinaryReader( StoredVersion.OpenContent( File.OpenRead( storedFile ), null, out header ) ) )
		{
			Assert.Equal( DiskImageStore.Magic, new string( reader.ReadChars( 4 ) ) );
			reader.ReadInt32();
			reader.ReadInt64();
			reader.ReadBoolean();
			reader.ReadInt32();
			var blocks = new System.Collections.Generic.List<Tuple<long, int>>();
			for ( long offset = reader.ReadInt64(); offset >= 0; offset = reader.ReadInt64() )
			{
				int length = reader.ReadInt32();
				reader.ReadBytes( length );
				blocks.Add( Tuple.Create( offset, length ) );
			}
			return blocks.ToArray();
		}
	}

	protected static Guid MbrDiskId
	{
		// The Guid is made of the signature followed by zero fields and eight zero bytes.
		get { return new Guid( Signature, 0, 0, new byte[ 8 ] ); }
	}
}

/// <summary>
/// The image-based jobs, each through its command as Main creates and calls it.
/// </summary>
public class DiskImageTests : DiskImageTest
{
	[Fact]
	public void CreatingAnImagePlanSelectsTheMountedAndSystemVolumesOfEveryDisk()
	{
		// CopyOptionName yes shows up as UseCompression on the plan.
		Create( "-VerifyOptionName", "local", "-CachedString169", "img", "-CopyOptionName", "yes" );

		Assert.Contains( "PlanHasBeenCreated", Output );
		var plan = (BackupDiskImagePlan)PlanManager.FindPlan( "img" );
		Assert.Equal( Local.ID, plan.ConnectionID );
		Assert.True( plan.UseCompression );
		Assert.Equal( new[] { true, true }, plan.DiskInfo.Select( disk => disk.Enabled ).ToArray() );
		DiskInfoCommunication mbr = plan.DiskInfo[ 0 ], gpt = plan.DiskInfo[ 1 ];
		Assert.Equal( MbrDiskId, mbr.DiskId );
		// NTFS at C: is used; the Linux partition is not supported.
		Assert.Equal( new[] { true, false }, mbr.Volumes.Select( volume => volume.Enabled ).ToArray() );
		Assert.Equal( new[] { "C:\\" }, mbr.Volumes[ 0 ].MountPoints );
		// The EFI system partition is needed to start, "Data" is at D:, the unformatted one is detached.
		Assert.Equal( new[] { true, true, false }, gpt.Volumes.Select( volume => volume.Enabled ).ToArray() );
		Assert.Equal( new[] { "D:\\" }, gpt.Volumes[ 1 ].MountPoints );
	}

	[Fact]
	public void ACreatedPlanNeedsAName()
	{
		// With no name the command prints CachedString182 and saves no plan.
		Create( "-VerifyOptionName", "local" );

		Assert.Contains( "CachedString182", Output );
		Assert.Empty( PlanManager.GetPlans() );
	}

	[Fact]
	public void EditingAnImagePlanRenamesItAndChangesItsOptions()
	{
		Create( "-VerifyOptionName", "local", "-CachedString169", "img", "-CopyOptionName", "yes" );
		var command = new BackupDiskImageCommand();
		command.CreateCommandWord();
		// Renames img to img2 and turns compression off. The command also starts the plan, so
		// PlanRunner.Wait lets the run finish before one manifest is counted.
		command.Run( new[] { "-CachedString169", "img", "-CachedString176", "img2", "-CopyOptionName", "no" } );

		var plan = (BackupDiskImagePlan)PlanManager.FindPlan( "img2" );
		Assert.False( plan.UseCompression );
		Assert.Contains( "Backup diskimage plan started", Output );
		PlanRunner.Wait( plan.ID );
		Assert.Single( Stored( plan, DiskImageStore.ManifestName ) );
	}

	[Fact]
	public void RunningAnImagePlanStoresAFullBackupThenOnlyTheChangedBlocks()
	{
		BackupDiskImagePlan plan = CreateAndRun( 1 );
		ChangeSystemVolume( "docs\\b.txt", 5000 );
		// The second run follows a change of the NTFS volume, so it stores an incremental version
		// of the MBR disk.
		PlanManager.RunJob( plan, true );

		string[] mbr = Stored( plan, MbrDiskId.ToString() );
		Assert.Equal( 2, mbr.Length );
		Assert.Equal( 2, Stored( plan, DiskImageStore.ManifestName ).Length );
		Tuple<long, int>[] full = Blocks( mbr[ 0 ] ), changed = Blocks( mbr[ 1 ] );
		// The full version covers the sectors before the volume and the volume, in 1 MB blocks.
		Assert.Equal( 0, full[ 0 ].Item1 );
		Assert.Equal( full[ 1 ].Item1 + plan.DiskInfo[ 0 ].Volumes[ 0 ].Length, full.Sum( block => (long)block.Item2 ) );
		// The changed blocks are fewer than the full ones, and each one equals a full block in
		// offset and length, so both versions use the same block grid.
		Assert.NotEmpty( changed );
		Assert.True( changed.Length < full.Length );
		Assert.All( changed, block => Assert.Contains( block, full ) );
		// The GPT disk did not change, so its second version holds no blocks at all.
		Assert.Empty( Blocks( Stored( plan, plan.DiskInfo[ 1 ].DiskId.ToString() )[ 1 ] ) );
		Assert.Equal( 2, PlanStatus.Load( plan.ID ).UploadedFileCount );
	}

	[Fact]
	public void AForcedFullRunAndAMissingDiskAreToldApart()
	{
		BackupDiskImagePlan plan = CreateAndRun( 1 );
		// Deleting the GPT image removes that disk from the machine, while the plan still lists
		// it.
		File.Delete( Path.Combine( Disks, "disk1.img" ) );
		plan.Start( true, false );
		PlanRunner.Wait( plan.ID );

		Assert.Contains( "Disk " + plan.DiskInfo[ 1 ].DiskId + " is not on this machine.", PlanStatus.Load( plan.ID ).Error.Message );
		string[] mbr = Stored( plan, MbrDiskId.ToString() );
		// The MBR disk's second version has the same blocks as the first, so this run stored the
		// whole disk again and not only its changes.
		Assert.Equal( Blocks( mbr[ 0 ] ), Blocks( mbr[ 1 ] ) );
		var records = new BackupStorage( Local ).History.GetHistoryRecords( plan.ID, TorbeRo.Backup.Engine.DBUtils.OperationTypes.Backup, DateTime.MinValue );
		// History records a success for the MBR disk file and an error for the missing disk, each
		// under its own path.
		Assert.Contains( records, record => record.GetPath() == DiskImageStore.DiskFile( plan.ID, MbrDiskId ) && record.GetError() == null );
		Assert.Contains( records, record => record.GetPath() == DiskImageStore.DiskFile( plan.ID, plan.DiskInfo[ 1 ].DiskId ) && record.GetError() != null );
	}

	[Fact]
	public void RetentionKeepsTheFullBackupThatAKeptIncrementalOneBuildsOn()
	{
		BackupDiskImagePlan plan = CreateAndRun( 2, "-RetentionVersionsOptionName", "1" );
		// With only one version kept, both manifests remain, because the kept incremental backup
		// needs the full one it builds on.
		Assert.Equal( 2, Stored( plan, DiskImageStore.ManifestName ).Length );
		// This run stores a new full backup, so the older pair can go: one manifest and one MBR
		// version remain. History then counts 3 versions, one manifest and one version for each of
		// the two disks.
		plan.Start( true, false );
		PlanRunner.Wait( plan.ID );

		Assert.Single( Stored( plan, DiskImageStore.ManifestName ) );
		Assert.Single( Stored( plan, MbrDiskId.ToString() ) );
		var storage = new BackupStorage( Local );
		Assert.Equal( 3, storage.History.GetFileVersionCount( storage.DestinationId ) );
	}

	[Fact]
	public void TheRetentionDelayKeepsBackupsThatRetentionNoLongerKeeps()
	{
		BackupDiskImagePlan plan = CreateAndRun( 2, "-RetentionVersionsOptionName", "1", "-RetentionDelayOptionName", "1" );
		plan.Start( true, false );
		PlanRunner.Wait( plan.ID );

		// The retention delay keeps all three runs' manifests.
		Assert.Equal( 3, Stored( plan, DiskImageStore.ManifestName ).Length );
	}

	[Fact]
	public void ListingLocalDisksShowsTheirSupportedVolumes()
	{
		var command = new DiskListCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-GetFixedArgKey" } );

		Assert.Contains( "Disk 0 disk0.vhdGetDiskIdSeparator" + MbrDiskId, Output );
		Assert.Contains( "Disk 1 disk1.img", Output );
		Assert.Equal( 4, Output.Split( '\n' ).Count( line => line.Contains( "GetVolumeSupportedLabel" ) ) );
		Assert.DoesNotContain( "GetVolumeSupportedLabel        False", Output );

		foreach ( var args in new[] { new[] { "-GetFilterArgKey", MbrDiskId.ToString() }, new[] { "-GetFilterArgKey", MbrDiskId.ToString(), "-GetAllArgKey" }, new[] { "-GetFilterArgKey", "disk0" } } )
		{
			// Clears the captured console so Output holds only this run. Only the run with
			// -GetAllArgKey (three arguments) lists volumes marked False. The last run, filtered
			// by "disk0", leaves the invalid-value message checked after the loop.
			Console_.GetStringBuilder().Clear();
			command = new DiskListCommand();
			command.CreateCommandWord();
			command.Run( args );
			Assert.Equal( args.Length == 3, Output.Contains( "GetVolumeSupportedLabel        False" ) );
		}
		Assert.Contains( "Invalid value in parameter: GetFilterArgKey", Output );
	}

	[Fact]
	public void ListingImageBackupsShowsTheirTypeDateAndVolumes()
	{
		CreateAndRun( 2 );
		var command = new ListBackupsCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-VerifyOptionName", "local", "-VolumesOptionName" } );

		// The two runs list as a full backup and an incremental one, with the C: and D: mount
		// points.
		Assert.Contains( "Backup type: FullBackupType", Output );
		Assert.Contains( "Backup type: IncrementalBackupType", Output );
		Assert.Contains( "Backup name: C:\\, D:\\", Output );
		Assert.Equal( 6, Output.Split( '\n' ).Count( line => line.Contains( "MountPointsLabel" ) ) );
	}

	[Fact]
	public void ListingTheDisksOfABackupFiltersByDiskId()
	{
		CreateAndRun( 1 );
		var command = new ListDisksCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-VerifyOptionName", "local", "-DiskIdOptionName", MbrDiskId.ToString() } );

		Assert.Contains( "FullBackupType", Output );
		Assert.Contains( "DiskIdLabel" + MbrDiskId, Output );
		Assert.DoesNotContain( "disk1.img", Output );

		command = new ListDisksCommand();
		command.CreateCommandWord();
		// "disk0" is not a disk ID, and both the disk and the backup listing reject it. That makes
		// two invalid-value lines in the shared output.
		command.Run( new[] { "-VerifyOptionName", "local", "-DiskIdOptionName", "disk0" } );
		var backups = new ListBackupsCommand();
		backups.CreateCommandWord();
		backups.Run( new[] { "-VerifyOptionName", "local", "-DiskIdOptionName", "disk0" } );
		Assert.Equal( 2, Output.Split( '\n' ).Count( line => line.StartsWith( "Invalid value in parameter: DiskIdOptionName" ) ) );
	}

	[Fact]
	public void DeletingAFullBackupDeletesTheIncrementalOnesBuiltOnIt()
	{
		BackupDiskImagePlan plan = CreateAndRun( 2 );
		// The probe gives dates in local time, and the first is the full backup. The date is
		// formatted in the invariant culture so the command can parse it.
		DateTime first = new DiskImageBrowserProbe( Local ).Dates()[ 0 ];
		var command = new DeleteDiskImageCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-VerifyOptionName", "local", "-IbbDateOption", first.ToString( System.Globalization.CultureInfo.InvariantCulture ) } );

		// Deleting the full backup also deletes the incremental one built on it: 2 runs × (a
		// manifest and 2 disk versions) give 6 deleted files.
		Assert.Equal( 6, Output.Split( '\n' ).Count( line => line.StartsWith( "File successfully deleted" ) ) );
		Assert.Empty( Stored( plan, DiskImageStore.ManifestName ) );
		Assert.Empty( Stored( plan, MbrDiskId.ToString() ) );

		command = new DeleteDiskImageCommand();
		command.CreateCommandWord();
		// Deleting the same date again finds nothing left.
		command.Run( new[] { "-VerifyOptionName", "local", "-IbbDateOption", first.ToString( System.Globalization.CultureInfo.InvariantCulture ) } );
		Assert.Contains( "Specified image based backup is not found", Output );
	}

	[Fact]
	public void ExportingWritesEveryBlockLevelVersionOfAChangedDisk()
	{
		BackupDiskImagePlan plan = CreateAndRun( 1 );
		ChangeSystemVolume( "docs\\b.txt", 5000 );
		PlanManager.RunJob( plan, true );
		string export = Folder( "export" );
		var command = new DiskImageBackupJob();
		command.CreateCommandWord();
		command.Run( new[] { "-Bg", export } );

		// The export tree puts the account's display name and "TorbeRo_host1_" before the same
		// Root/plan/disk path that the store uses.
		string disk = Path.Combine( export, "local", "TorbeRo_host1_", DiskImageStore.Root, plan.ID.ToString(), MbrDiskId.ToString() );
		string[] versions = Directory.GetDirectories( disk ).OrderBy( name => name, StringComparer.Ordinal ).ToArray();
		Assert.Equal( 2, versions.Length );
		Assert.True( File.Exists( Path.Combine( versions[ 0 ], "CachedString695" ) ) );
		// The newer export folder holds a CachedString694 file equal to the decoded content of the
		// second stored version.
		Assert.True( File.Exists( Path.Combine( versions[ 1 ], "CachedString694" ) ) );
		StoredVersionHeader header;
		using ( Stream stored = StoredVersion.OpenContent( File.OpenRead( Stored( plan, MbrDiskId.ToString() )[ 1 ] ), null, out header ) )
		{
			var content = new MemoryStream();
			stored.CopyTo( content );
			Assert.Equal( content.ToArray(), File.ReadAllBytes( Path.Combine( versions[ 1 ], "CachedString694" ) ) );
		}
	}

	[Fact]
	public void ExportingAVersionThatHistoryLacksReadsItFromStorage()
	{
		BackupDiskImagePlan plan = CreateAndRun( 1 );
		ChangeSystemVolume( "docs\\b.txt", 5000 );
		PlanManager.RunJob( plan, true );
		var storage = new BackupStorage( Local );
		// Empties the version history, so the export has to find the stored versions in the
		// account's folders.
		storage.History.GetFileVersions( storage.DestinationId ).ToList().ForEach( version => storage.History.DeleteFileVersion( storage.DestinationId, version.StorageKey ) );
		string export = Folder( "export" );
		var command = new DiskImageBackupJob();
		command.CreateCommandWord();
		command.Run( new[] { "-Bg", export } );

		Assert.Contains( "CachedString691", Output );
		string disk = Path.Combine( export, "local", "TorbeRo_host1_", DiskImageStore.Root, plan.ID.ToString(), MbrDiskId.ToString() );
		Assert.Equal( 2, Directory.GetDirectories( disk ).Length );
	}

	[Fact]
	public void TheHeaderCheckReadsThePartitionTablesAndVolumesOfADiskImage()
	{
		string header = Path.Combine( DataFolder, "header.bin" );
		using ( VirtualDisk disk = VirtualDisk.OpenDisk( Path.Combine( Disks, "disk0.vhd" ), FileAccess.Read ) )
		{
			byte[] sectors = new byte[ 64 * 1024 ];
			// Only the first 64 KB of the VHD's disk content is passed, together with the full
			// disk size, so the partition tables are parsed from the header alone.
			disk.Content.Read( sectors, 0, sectors.Length );
			File.WriteAllBytes( header, sectors );
		}
		new DiskImageRestorer().ParseArguments( new[] { "-CachedString397", header, "-Bv", ( 6 * 1024 * 1024 ).ToString() } );
		string[] mbrLines = Output.Split( '\n' ).Select( line => line.Trim() ).ToArray();
		Assert.Equal( 2, mbrLines.Count( line => line == "iH" ) );
		Assert.DoesNotContain( "iL", mbrLines );
		Assert.Equal( 2, mbrLines.Count( line => line == "iy" ) );

		Console_.GetStringBuilder().Clear();
		// The raw GPT image is passed whole, with its 7 MB size.
		new DiskImageRestorer().ParseArguments( new[] { "-CachedString397", Path.Combine( Disks, "disk1.img" ), "-Bv", ( 7 * 1024 * 1024 ).ToString() } );
		string[] gptLines = Output.Split( '\n' ).Select( line => line.Trim() ).ToArray();
		Assert.Contains( "iL", gptLines );
		Assert.Equal( 3, gptLines.Count( line => line == "iM" ) );
		Assert.Equal( 3, gptLines.Count( line => line == "iv" ) );
	}

	[Fact]
	public void TheMftDumpOfAnNtfsImageFileGoesBesideIt()
	{
		string image = Path.Combine( DataFolder, "volume.img" );
		using ( var file = File.Create( image ) )
		{
			// A 4 MB file is formatted NTFS directly, with no partition table: 4 MB / 512 gives
			// 8192 sectors.
			file.SetLength( 4 * 1024 * 1024 );
			using ( NtfsFileSystem ntfs = NtfsFileSystem.Format( file, "Bare", Geometry.FromCapacity( file.Length ), 0, file.Length / 512 ) )
			{
				WriteFile( ntfs, "hello.txt", 10 );
			}
		}
		new DiskDumpCommand().ParseArguments( new[] { "-Jg", image } );

		Assert.Contains( "JQ", Output );
		// The dump is written next to the image, under the image's path with JL appended.
		string dump = File.ReadAllText( image + "JL" );
		Assert.Contains( "hello.txt", dump );
		Assert.Contains( "$MFT", dump );
	}

	[Fact]
	public void TheDiskDiagnosticIsOfferedUnlicensedAndReportsEveryDisk()
	{
		var dispatcher = new CommandDispatcher();
		dispatcher.CreateCommandWord();
		dispatcher.Dispatch( string.Empty, new[] { "hW" } );

		string[] lines = Output.Split( '\n' ).Select( line => line.Trim() ).ToArray();
		Assert.Equal( 2, lines.Count( line => line == "Ik" ) );
		Assert.Equal( 5, lines.Count( line => line == "IW" ) );
		// After the iB line there is one hY line for each BIOS type that DiskCatalog supports.
		Assert.Equal( DiskCatalog.GetSupportedBiosTypes().Count(), lines.SkipWhile( line => line != "iB" ).Count( line => line == "hY" ) );
	}

	[Fact]
	public void RecoveryMediaAreBuiltIntoTheDestinationFolder()
	{
		string media = Path.Combine( DataFolder, "media" ), drivers = Folder( "drivers" );
		File.WriteAllText( Path.Combine( drivers, "net.inf" ), "driver" );
		var command = new RecoveryCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-DestinationOptionName", media, "-PasswordOptionLongName", "pw", "-CachedString709", "256", "-CachedString716", drivers } );

		// Where AddDefaultOptions is false, the command must report CachedString699 and the rest
		// of the test is skipped. The test then passes on machines that cannot build media.
		if ( !command.AddDefaultOptions() )
		{
			Assert.Contains( "CachedString699", Output );
			return;
		}
		Assert.Equal( 4, Output.Split( '\n' ).Count( line => line.Trim() == "CachedString722" ) );
		string ini = File.ReadAllText( Path.Combine( media, "recovery.ini" ) );
		Assert.Contains( "MediaSizeMB=256", ini );
		Assert.Contains( "PasswordHash=", ini );
		Assert.True( File.Exists( Path.Combine( media, "Settings", EngineSettings.SettingsFileName ) ) );
		Assert.True( File.Exists( Path.Combine( media, "Drivers", "net.inf" ) ) );

		command = new RecoveryCommand();
		command.CreateCommandWord();
		// A second build into the same folder, with 100 in place of 256, is refused with
		// CachedString720.
		command.Run( new[] { "-DestinationOptionName", media, "-CachedString709", "100" } );
		Assert.Contains( "CachedString720", Output );
	}

	[Fact]
	public void TheDiskReaderTellsVolumesIdentitiesFileSystemsAndWhatCanBeBackedUp()
	{
		using ( VirtualDisk mbr = VirtualDisk.OpenDisk( Path.Combine( Disks, "disk0.vhd" ), FileAccess.Read ) )
		using ( VirtualDisk gpt = VirtualDisk.OpenDisk( Path.Combine( Disks, "disk1.img" ), FileAccess.Read ) )
		{
			DiskImageInfo mbrInfo = DiskImageReader.ReadDisk( mbr ), gptInfo = DiskImageReader.ReadDisk( gpt );
			Assert.Equal( MbrDiskId, mbrInfo.GetDiskId() );
			VolumeInfo system = mbrInfo.GetVolumes()[ 0 ];
			byte[] identity = system.Identity.ToByteArray();
			// Guid.ToByteArray puts the first Int32 first, so the MBR volume's identity begins
			// with the disk signature and continues with the partition's start offset as an Int64
			// from byte 4.
			Assert.Equal( Signature, BitConverter.ToInt32( identity, 0 ) );
			Assert.Equal( system.Extent[ 0 ].StartOffset, BitConverter.ToInt64( identity, 4 ) );
			Assert.Equal( new object[] { FileSystemType.Ntfs, "System", true, true, 0 }, new object[] { system.FileSystemType, system.Label, system.IsBoot, system.Supported, system.MBRPartitionIndex } );
			Assert.False( mbrInfo.GetVolumes()[ 1 ].Supported );

			Assert.Equal( PartitionTableType.Gpt, gptInfo.GetPartitionTableType() );
			Assert.Equal( gpt.Partitions.DiskGuid, gptInfo.GetDiskId() );
			Assert.Equal( ( (GuidPartitionInfo)gpt.Partitions[ 1 ] ).Identity, gptInfo.GetVolumes()[ 1 ].Identity );
			// Of the GPT volumes, only the EFI system partition counts as boot. Only the formatted
			// volume is NTFS, and GPT volumes have no MBR index (-1).
			Assert.Equal( new[] { true, false, false }, gptInfo.GetVolumes().Select( volume => volume.IsBoot ).ToArray() );
			Assert.Equal( new[] { FileSystemType.Unknown, FileSystemType.Ntfs, FileSystemType.Unknown }, gptInfo.GetVolumes().Select( volume => volume.FileSystemType ).ToArray() );
			Assert.Equal( -1, gptInfo.GetVolumes()[ 1 ].MBRPartitionIndex );
		}
	}

	/// <summary>
	/// Reads the dates of the stored image backups, as the delete command is given them.
	/// </summary>
	private class DiskImageBrowserProbe
	{
		private readonly BaseConnection account;

		public DiskImageBrowserProbe( BaseConnection account )
		{
			this.account = account;
		}

		public DateTime[] Dates()
		{
			// Opens a browser on the account and returns each image backup's modify date in local
			// time.
			return BackupBrowserFactory.Create( account, null, true ).GetDiskImageBackups().Select( backup => backup.ModifyDateUTC.ToLocalTime() ).ToArray();
		}
	}
}

/// <summary>
/// The simple command: it splits a file the engine stored encrypted into its data and a header file.
/// </summary>
public class EncryptedFileSplitTests : BackupTest
{
	[Fact]
	public void SplittingAnEncryptedStoredFileGivesDataThatTheHeaderAndPasswordDecrypt()
	{
		// The stored a.txt is the plan's one encrypted file, and its content is "alpha".
		RunPlan( SavePlan( "enc", Local ) );
		string stored = Path.Combine( Store, Versions( Store, "TorbeRo_host1", "a.txt" ).Single() );
		string data = Path.Combine( DataFolder, "a.data" );
		var command = new SimpleCommandBase();
		command.CreateCommandWord();
		// Splits the stored file into the data file and a header file named by appending
		// HeaderFileExtension.
		command.Run( new[] { "-CachedString397", stored, "-TargetOptionName", data } );

		ChunkHeader header;
		using ( Stream text = File.OpenRead( data + "HeaderFileExtension" ) )
		{
			header = JsonReader.Deserialize<ChunkHeader>( text );
		}
		Assert.Equal( "AES256", header.Algorithm );
		// The key comes from the plan's password through PBKDF2 with the header's salt and 10000
		// iterations, taking KeySize / 8 bytes: 256 gives 32. The data is then AES-decrypted with
		// the header's IV and gunzipped, so the stored content was compressed before it was
		// encrypted.
		byte[] key = new Rfc2898DeriveBytes( "secret", Convert.FromBase64String( header.Salt ), 10000 ).GetBytes( header.KeySize / 8 );
		using ( Aes aes = Aes.Create() )
		using ( var decrypted = new CryptoStream( File.OpenRead( data ), aes.CreateDecryptor( key, Convert.FromBase64String( header.IV ) ), CryptoStreamMode.Read ) )
		using ( var reader = new StreamReader( new GZipStream( decrypted, CompressionMode.Decompress ) ) )
		{
			Assert.Equal( "alpha", reader.ReadToEnd() );
		}
	}

	[Fact]
	public void AFileThatIsNotEncryptedIsRefused()
	{
		string plain = Path.Combine( DataFolder, "plain.bin" );
		File.WriteAllText( plain, "not encrypted" );
		var command = new SimpleCommandBase();
		command.CreateCommandWord();

		// A file without an encrypted header makes Run throw InvalidHeaderMessage before any data
		// file is written.
		Exception refused = Assert.Throws<Exception>( () => command.Run( new[] { "-CachedString397", plain, "-TargetOptionName", plain + ".data" } ) );
		Assert.Equal( "InvalidHeaderMessage", refused.Message );
		Assert.False( File.Exists( plain + ".data" ) );
	}
}

/// <summary>
/// Image restore plans, run through the remote restore or the engine, of the image plan's backups
/// (a full one, then an incremental one after a change of the MBR disk's NTFS volume).
/// </summary>
public class DiskImageRestoreTests : DiskImageTest
{
	private readonly BackupDiskImagePlan backup;
	private readonly byte[] first;
	private readonly DateTime between;

	public DiskImageRestoreTests()
	{
		// A full run, a snapshot of disk0's content, a UTC time between the runs, a change of the
		// NTFS volume, then an incremental run. Restores to "between" must give back the snapshot.
		backup = CreateAndRun( 1 );
		first = Content( Path.Combine( Disks, "disk0.vhd" ) );
		between = DateTime.UtcNow;
		ChangeSystemVolume( "docs\\b.txt", 5000 );
		PlanManager.RunJob( backup, true );
	}

	private static byte[] Content( string file )
	{
		using ( VirtualDisk disk = VirtualDisk.OpenDisk( file, FileAccess.Read ) )
		{
			var content = new MemoryStream();
			// Rewinds the disk content to the start so the whole logical disk is copied, not the
			// raw VHD file.
			disk.Content.Position = 0;
			disk.Content.CopyTo( content );
			return content.ToArray();
		}
	}

	/// <summary>
	/// The disk-image file as this machine's disk.
	/// </summary>
	private static DiskInfoCommunication MachineDisk( string file )
	{
		// Single throws unless exactly one disk has the given file name as its Model.
		return new DiskInfoProvider().GetDisks( null ).Single( disk => disk.Model == file );
	}

	[Fact]
	public void ARemoteRestoreWritesTheBackedUpDiskOntoADiskOfThisMachine()
	{
		string target = Path.Combine( Disks, "disk2.img" );
		using ( var file = File.Create( target ) )
		{
			// An empty raw disk of 6 MB, the size of the MBR disk it receives.
			DiscUtils.Raw.Disk.Initialize( file, Ownership.None, 6 * 1024 * 1024 ).Dispose();
		}
		var plan = new RestoreDiskImagePlan { Name = "to disk", ConnectionID = Local.ID, RemoteRestorePrefix = "host1" };
		plan.RestoreDiskConfiguration.Add( new RestoreDiskConfigurationItem { SourceDiskId = MbrDiskId, DestinationDiskId = MachineDisk( "disk2.img" ).DiskId } );
		string folder = Folder( "rm" ), calls;
		using ( var service = new TorbeRo.Backup.Engine.RemoteExecService.RemoteManagementService( folder ) )
		{
			RemoteRestoreTests.Managed();
			RemoteRestoreTests.Serve( folder, plan );
			calls = RemoteRestoreTests.RemoteRestore( folder, RemoteRestoreTests.Start( service ), plan.ID );
		}

		Assert.Contains( "SetStatus Idle", calls );
		// With no point in time, the latest backup is restored, so the target equals disk0 as it
		// is now, including the changed volume.
		Assert.True( Content( Path.Combine( Disks, "disk0.vhd" ) ).SequenceEqual( Content( target ) ) );
	}

	[Fact]
	public void WithSpecificPartitionsTheChosenVolumeGoesOntoTheTargetVolume()
	{
		string target = Path.Combine( Disks, "disk2.img" );
		using ( var file = File.Create( target ) )
		using ( var disk = DiscUtils.Raw.Disk.Initialize( file, Ownership.None, 8 * 1024 * 1024 ) )
		{
			// An 8 MB disk with one MBR partition from sector 2048 to 10239, large enough for the
			// 3 MB Data volume.
			BiosPartitionTable.Initialize( disk ).CreatePrimaryBySector( 2048, 10239, 0x07, false );
		}
		DiskInfoCommunication gpt = backup.DiskInfo[ 1 ], destination = MachineDisk( "disk2.img" );
		var plan = new RestoreDiskImagePlan { Name = "to volume", ConnectionID = Local.ID, SpecificPartitions = true };
		var item = new RestoreDiskConfigurationItem { SourceDiskId = gpt.DiskId, DestinationDiskId = destination.DiskId };
		item.RestoreVolumes.Add( new RestoreVolumeItem { DiskId = gpt.DiskId, SourceVolumeIdentity = gpt.Volumes[ 1 ].Identity.ToString(), DestinationVolumeIdentity = destination.Volumes[ 0 ].Identity.ToString() } );
		plan.RestoreDiskConfiguration.Add( item );
		PlanManager.RunJob( plan, true );

		Assert.Null( PlanStatus.Load( plan.ID ).Error );
		byte[] source = File.ReadAllBytes( Path.Combine( Disks, "disk1.img" ) ), restored = File.ReadAllBytes( target );
		// The Data volume starts at sector 4096 (2 MB) on the source and the target partition at
		// sector 2048 (1 MB). The 3 MB from each offset must match.
		Assert.True( source.Skip( 4096 * 512 ).Take( 3 * 1024 * 1024 ).SequenceEqual( restored.Skip( 2048 * 512 ).Take( 3 * 1024 * 1024 ) ) );
	}

	[Fact]
	public void ToImageFilesTheBackupAtThePointInTimeBecomesAVhdPerDisk()
	{
		string folder = Path.Combine( DataFolder, "images" );
		// CustomPoint at "between" picks the full backup. The MBR disk's VHD therefore matches the
		// snapshot taken before the change, and the unchanged GPT disk matches its file.
		var plan = new RestoreDiskImagePlan
		{
			Name = "to file", ConnectionID = Local.ID, DiskImageRestoreType = DiskImageRestoreTypeEnum.TordaFenDiskImage, DiskImageFileFormat = "vhd",
			Destination = folder, RestoreType = RestoreType.CustomPoint, PointInTime = between
		};
		PlanManager.RunJob( plan, true );

		Assert.Null( PlanStatus.Load( plan.ID ).Error );
		Assert.True( first.SequenceEqual( Content( Path.Combine( folder, MbrDiskId + ".vhd" ) ) ) );
		Assert.True( Content( Path.Combine( Disks, "disk1.img" ) ).SequenceEqual( Content( Path.Combine( folder, backup.DiskInfo[ 1 ].DiskId + ".vhd" ) ) ) );
	}

	[Fact]
	public void ToEc2TheDisksAndTheMachinesSettingsGoIntoTheAccountsBucket()
	{
		// The cloud storage root is a local folder, so the bucket "vms" and everything the EC2
		// restore writes are plain files under it.
		EngineSettings.Instance.CloudStorageRoot = Folder( "cloud" );
		CloudStorage.CreateBucket( "vms" );
		var aws = new S3Connection { DisplayName = "aws", Bucket = "vms" };
		EngineSettings.Instance.Accounts.Add( aws );
		var plan = new TorbeRo.Backup.Engine.Plan.VM.CloudVMRestoreEC2Plan
		{
			Name = "machine", ConnectionID = Local.ID, RestoreToEC2 = new RestoreToEC2Args { EC2ConnectionId = aws.ID, RegionName = "eu-west-1", InstanceType = "t2_micro" }
		};
		PlanManager.RunJob( plan, true );

		string machine = Path.Combine( DataFolder, "cloud", "vms", "machine" );
		Assert.Null( PlanStatus.Load( plan.ID ).Error );
		Assert.Equal( 2, Directory.GetFiles( machine, "*.vhd" ).Length );
		Assert.True( Content( Path.Combine( Disks, "disk0.vhd" ) ).SequenceEqual( Content( Path.Combine( machine, MbrDiskId + ".vhd" ) ) ) );
		// Beside one VHD per disk, a machine.xml in the plan's folder carries the instance type
		// from the restore arguments.
		Assert.Contains( "<InstanceType>t2_micro</InstanceType>", File.ReadAllText( Path.Combine( machine, "machine.xml" ) ) );
	}
}
