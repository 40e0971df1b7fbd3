/*
 * Tests the engine rules beneath the commands. Scan runs a BackupScanner directly over the
 * BackupTest source folder, so filter rules can be checked without storing anything. The
 * StoredVersion test writes and reopens one stored object in memory for each cipher. The plan
 * tests run whole plans against the local folder account and read the results back from the store,
 * the plan status and the history.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.DBUtils;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Utils;
using TorbeRo.Base.Encryption;
using TorbeRo.Base.StreamImpl;
using Xunit;

/// <summary>
/// The rules the backup jobs rest on: filters and exclusions, the stored format's encryption and
/// compression, when a new version is stored, and how a failed run is kept.
/// </summary>
public class BackupEngineRulesTests : BackupTest
{
	/// <summary>
	/// Returns the found files in scan order as '/'-separated paths below Source. A path the
	/// scanner cannot read adds "failed " plus its full path instead.
	/// </summary>
	private string[] Scan( BackupSettings settings, string item )
	{
		var found = new System.Collections.Generic.List<string>();
		var scanner = new BackupScanner( settings, new BackupSession( Local, true, false ), Guid.Empty, new CancellationFlag() );
		scanner.Scan( new PlanItem( item ), file => found.Add( file.GetPath().Substring( Source.Length + 1 ).Replace( '\\', '/' ) ), ( path, error ) => found.Add( "failed " + path ) );
		return found.ToArray();
	}

	[Fact]
	public void FiltersExclusionsAndHiddenFilesDecideWhatIsScanned()
	{
		File.WriteAllText( Path.Combine( Source, ".hidden" ), "h" );
		var settings = new BackupSettings();
		// With default settings hidden files are left out, so .hidden does not appear.
		Assert.Equal( new[] { "a.txt", "b.log", "c.tmp", "sub/d.txt" }, Scan( settings, Source ) );

		settings.BackupFilter.IncludeSystemAndHidden = true;
		settings.BackupFilter.FilterType = FilterTypes.Include;
		// Matching ignores case, so *.TXT matches a.txt, and ? matches exactly one character, so
		// ?.log matches b.log.
		settings.BackupFilter.Filters.AddRange( new[] { "*.TXT", "?.log" } );
		Assert.Equal( new[] { "a.txt", "b.log", "sub/d.txt" }, Scan( settings, Source ) );

		settings.BackupFilter.FilterType = FilterTypes.Exclude;
		// An exclusion given as a bare folder name, in a different case here, drops sub together
		// with its files.
		settings.ExcludeFodlerList.Add( "SUB" );
		// Exclude mode reverses the same filters: only files matching neither pattern remain, and
		// .hidden now appears because hidden files are included.
		Assert.Equal( new[] { ".hidden", "c.tmp" }, Scan( settings, Source ) );

		settings = new BackupSettings();
		settings.ExcludeFodlerList.Add( Path.Combine( Source, "a.txt" ) );
		// b.log was last written an hour ago, before the one-minute cutoff, so it is skipped;
		// a.txt is left out by its full path.
		settings.BackupOnlyAfterUTC = DateTime.UtcNow.AddMinutes( -1 );
		File.SetLastWriteTimeUtc( Path.Combine( Source, "b.log" ), DateTime.UtcNow.AddHours( -1 ) );
		Assert.Equal( new[] { "c.tmp", "sub/d.txt" }, Scan( settings, Source ) );
		// Scanning an excluded file directly finds nothing, and a missing path reports one failure
		// instead of throwing.
		Assert.Empty( Scan( settings, Path.Combine( Source, "a.txt" ) ) );
		Assert.Equal( new[] { "failed " + Path.Combine( Source, "none" ) }, Scan( settings, Path.Combine( Source, "none" ) ) );
	}

	[Fact]
	public void StoredVersionsRoundTripWithEachCipherAndRefuseAWrongPassword()
	{
		// The content is highly repetitive, so compression must make the stored form smaller than
		// the input.
		byte[] content = Encoding.UTF8.GetBytes( string.Concat( Enumerable.Repeat( "repeated text ", 200 ) ) );
		foreach ( var algorithm in new[] { EncryptionAlgorithm.AES128, EncryptionAlgorithm.AES256, EncryptionAlgorithm.TripleDES } )
		{
			var stored = new MemoryStream();
			var header = new StoredVersionHeader { IsCompressed = true, ModifyDateUTC = new DateTime( 2024, 3, 1, 0, 0, 0, DateTimeKind.Utc ), OriginalSize = content.Length, SourcePath = "/x/y.txt" };
			StoredVersion.Write( new MemoryStream( content ), stored, header, new EncryptionSettings { Algorithm = algorithm, KeySize = algorithm == EncryptionAlgorithm.AES128 ? 128 : 0 }, "pw" );
			Assert.True( stored.Length < content.Length );
			// The plain word must not appear anywhere in the stored bytes, which shows the content
			// was encrypted and not only compressed.
			Assert.Equal( -1, IndexOf( stored.ToArray(), Encoding.UTF8.GetBytes( "repeated" ) ) );

			StoredVersionHeader read;
			var copy = new MemoryStream();
			using ( Stream opened = StoredVersion.OpenContent( new MemoryStream( stored.ToArray() ), "pw", out read ) )
			{
				opened.CopyTo( copy );
			}
			Assert.Equal( content, copy.ToArray() );
			Assert.True( read.IsEncrypted && read.IsCompressed );
			Assert.Equal( "/x/y.txt", read.SourcePath );
			Assert.Equal( header.ModifyDateUTC, read.ModifyDateUTC );
			var input = new MemoryStream( stored.ToArray() );
			// A wrong password throws InvalidKeyException and the input stream ends up closed, as
			// CanRead returning false shows.
			Assert.Throws<InvalidKeyException>( () => StoredVersion.OpenContent( input, "wrong", out read ) );
			Assert.False( input.CanRead );
		}

		var plain = new MemoryStream();
		StoredVersion.Write( new MemoryStream( content ), plain, new StoredVersionHeader(), null, null );
		// With no encryption settings and no password the content is stored readable, so its first
		// 40 bytes are found unchanged.
		Assert.NotEqual( -1, IndexOf( plain.ToArray(), content.Take( 40 ).ToArray() ) );
	}

	/// <summary>
	/// Returns the first offset at which part occurs in data, or -1 when it does not occur; every
	/// step compares with Skip and Take, so the cost grows with both lengths.
	/// </summary>
	private static int IndexOf( byte[] data, byte[] part )
	{
		for ( int i = 0; i + part.Length <= data.Length; i++ )
		{
			if ( data.Skip( i ).Take( part.Length ).SequenceEqual( part ) )
			{
				return i;
			}
		}
		return -1;
	}

	[Fact]
	public void ANewVersionIsStoredOnlyForChangedFilesUnlessFull()
	{
		// Two runs with nothing changed store only the three files the plan keeps, since c.tmp is
		// excluded, and the second run uploads none.
		Plan plan = SavePlan( "enc", Local );
		RunPlan( plan );
		RunPlan( plan );
		Assert.Equal( 3, StoredFiles( Store ).Length );
		Assert.Equal( 0, PlanStatus.Load( plan.ID ).UploadedFileCount );

		// A newer write time alone counts as a change, as does appending to d.txt. b.log is
		// untouched and keeps a single version.
		File.SetLastWriteTimeUtc( Path.Combine( Source, "a.txt" ), DateTime.UtcNow.AddMinutes( 1 ) );
		File.AppendAllText( Path.Combine( Source, "sub", "d.txt" ), "+" );
		RunPlan( plan );
		Assert.Equal( 2, Versions( Store, "TorbeRo_host1", "a.txt" ).Length );
		Assert.Equal( 2, Versions( Store, "TorbeRo_host1", "sub/d.txt" ).Length );
		Assert.Single( Versions( Store, "TorbeRo_host1", "b.log" ) );

		// Start(true, false) stores every file again, changed or not, and PlanRunner.Wait blocks
		// until that run ends.
		plan.Start( true, false );
		PlanRunner.Wait( plan.ID );
		Assert.Equal( 3, PlanStatus.Load( plan.ID ).UploadedFileCount );
		Assert.Equal( 2, Versions( Store, "TorbeRo_host1", "b.log" ).Length );
	}

	[Fact]
	public void AFailedRunIsKeptInItsStatusAndHistory()
	{
		Plan plan = SavePlan( "enc", Local );
		plan.Items.Add( Path.Combine( Source, "missing" ) );
		// With no password every file fails to store: the three kept files plus the missing item
		// give four failures, and nothing reaches the store.
		plan.EncryptionPassword = null;
		DateTime started = DateTime.Now.AddSeconds( -1 );
		RunPlan( plan );

		PlanStatus status = PlanStatus.Load( plan.ID );
		Assert.Equal( ExecutionStatus.Failed, status.Mode );
		Assert.Equal( 4, status.FailedFileCount );
		Assert.Empty( StoredFiles( Store ) );
		var records = HistoryQuery.GetRecords( plan.ID, OperationTypes.Backup, true, true, true, started, new HistoryFieldSet<HistoryFields>() ).ToList();
		Assert.Equal( 4, records.Count( record => record.GetError() != null ) );
		Assert.Contains( records, record => record.GetPath() == Path.Combine( Source, "missing" ) );

		// With every account removed, the next run fails with the message checked below.
		EngineSettings.Instance.Accounts.Clear();
		RunPlan( plan );
		Assert.Equal( "The plan's account no longer exists.", PlanStatus.Load( plan.ID ).Error.Message );
	}
}
