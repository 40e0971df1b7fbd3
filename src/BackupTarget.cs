using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Base.Encryption;
using TorbeRo.Base.StreamImpl;

/// <summary>
/// An account's storage as the engine reads and writes it: what sessions browse, delete from and
/// copy to.
/// </summary>
public abstract class BackupTarget
{
	private BackupStorage storage;

	protected BackupTarget( BaseConnection connection )
	{
		Connection = connection;
	}

	/// <summary>
	/// The account whose storage this is.
	/// </summary>
	public BaseConnection Connection { get; }

	/// <summary>
	/// Same as <see cref="Connection"/>.
	/// </summary>
	public BaseConnection GetConnection() { return Connection; }

	/// <summary>
	/// Same as <see cref="Connection"/>.
	/// </summary>
	public BaseConnection GetBucketList() { return Connection; }

	/// <summary>
	/// Same as <see cref="Connection"/>.
	/// </summary>
	public BaseConnection GetSourcePathType() { return Connection; }

	/// <summary>
	/// The stored objects of the account: where copy jobs write, and where stored versions are read.
	/// </summary>
	public BackupStorage GetStorage()
	{
		return storage ?? ( storage = new BackupStorage( Connection ) );
	}

	/// <summary>
	/// Opens the storage before a plan copy reads from it.
	/// </summary>
	public void OpenStorage()
	{
		GetStorage().Storage.List( GetStorage().Prefix );
	}
}

/// <summary>
/// The stored objects of an account. A file version is the object PrefixOf(account) + the source
/// path ('/'-separated, ':' dropped, no leading '/') + "/" + <see cref="VersionPrefix"/> + the backup
/// time (UTC, yyyyMMddHHmmssfff), holding a <see cref="StoredVersion"/>; each is recorded in history.
/// A simple backup keeps plain copies under the custom path (or the prefix) + the source path.
/// </summary>
public class BackupStorage
{
	public const string VersionPrefix = "$v";

	private readonly BaseConnection connection;
	private IAccountStorage storage;
	private int? destinationId;

	public BackupStorage( BaseConnection connection )
	{
		this.connection = connection;
		History = SqliteDatabaseAccessor.GetDatabaseUtil( connection, false );
	}

	public BaseConnection Connection { get { return connection; } }

	public IAccountStorage Storage { get { return storage ?? ( storage = connection.OpenStorage() ); } }

	/// <summary>
	/// The history database that records what is stored here.
	/// </summary>
	public DatabaseUtil History { get; }

	/// <summary>
	/// The history id of this storage's destination.
	/// </summary>
	public int DestinationId
	{
		get { return ( destinationId ?? ( destinationId = History.GetDestinationId( connection ) ) ).Value; }
	}

	/// <summary>
	/// The key prefix of the account's backups.
	/// </summary>
	public string Prefix { get { return PrefixOf( connection ); } }

	/// <summary>
	/// The account's BackupPrefix as a key prefix: '/'-separated, ending with '/'.
	/// </summary>
	public static string PrefixOf( BaseConnection account )
	{
		string prefix = ( account.BackupPrefix ?? string.Empty ).Replace( '\\', '/' );
		return prefix.Length == 0 || prefix.EndsWith( "/", StringComparison.Ordinal ) ? prefix : prefix + "/";
	}

	/// <summary>
	/// A local path as a part of a key: '/'-separated, without drive colons and outer separators.
	/// </summary>
	public static string KeyOf( string path )
	{
		return path.Replace( '\\', '/' ).Replace( ":", string.Empty ).Trim( '/' );
	}

	/// <summary>
	/// The key under which the versions of the file at the source path are stored.
	/// </summary>
	public string FileKey( string sourcePath )
	{
		return Prefix + KeyOf( sourcePath );
	}

	public static string NewVersionName( DateTime backupTimeUtc )
	{
		return VersionPrefix + backupTimeUtc.ToString( "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture );
	}

	public static bool IsVersionName( string name )
	{
		return name.Length == VersionPrefix.Length + 17 && name.StartsWith( VersionPrefix, StringComparison.Ordinal )
			&& name.Skip( VersionPrefix.Length ).All( char.IsDigit );
	}

	/// <summary>
	/// The backup time (UTC) of the version stored under the key, or of the version name.
	/// </summary>
	public static DateTime VersionTime( string key )
	{
		return DateTime.ParseExact( key.Substring( key.LastIndexOf( '/' ) + 1 + VersionPrefix.Length ), "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal );
	}

	/// <summary>
	/// Deletes the version stored under the key from storage and history.
	/// </summary>
	public void Delete( string key )
	{
		Storage.Delete( key );
		History.DeleteFileVersion( DestinationId, key );
	}

	/// <summary>
	/// The stored version under the key, as the target's item of the file at the path (a disk-image
	/// version as its block-level version).
	/// </summary>
	public BackupVersion ReadVersion( BackupTarget target, string path, string key )
	{
		StoredVersionHeader header;
		using ( Stream stored = Storage.OpenRead( key ) )
		{
			header = StoredVersionHeader.Read( stored );
		}
		return TorbeRo.Backup.Engine.DiskImage.DiskImageStore.Wrap( this, target, new BackupVersion( target, path )
		{
			StorageKey = key,
			CompressedSize = Storage.GetSize( key ),
			ModifyDateUTC = header?.ModifyDateUTC,
			IsCompressed = header?.IsCompressed,
			IsEncrypted = header?.IsEncrypted,
			HistoryPath = header?.SourcePath,
			IsBroken = header == null && IsVersionName( key.Substring( key.LastIndexOf( '/' ) + 1 ) )
		} );
	}

	/// <summary>
	/// Stores the content as the version (its key, source path, modify time, size and compression
	/// set; encryption null stores it unencrypted) through a temporary file, and records it in
	/// history for the plan.
	/// </summary>
	public FileVersion Store( Guid planId, FileVersion version, Stream content, EncryptionSettings encryption, string password )
	{
		version.IsEncrypted = encryption != null;
		string temp = Path.GetTempFileName();
		try
		{
			using ( var stored = new FileStream( temp, FileMode.Create, FileAccess.ReadWrite ) )
			{
				var header = new StoredVersionHeader { IsCompressed = version.IsCompressed, ModifyDateUTC = version.ModifyDateUTC, OriginalSize = version.OriginalSize.GetValueOrDefault(), SourcePath = version.HistoryPath };
				StoredVersion.Write( content, stored, header, encryption, password );
				version.CompressedSize = stored.Length;
				stored.Position = 0;
				Storage.Write( version.StorageKey, EngineSettings.Instance.Bandwidth.Limit( stored ) );
			}
		}
		finally
		{
			File.Delete( temp );
		}
		History.AddFileVersion( DestinationId, planId, version );
		return version;
	}

	/// <summary>
	/// Makes history hold what the storage holds: the versions it no longer stores are forgotten, and
	/// the stored versions under the prefix that history lacks are recorded from their headers.
	/// </summary>
	public void SyncHistory()
	{
		var stored = new HashSet<string>( Storage.List( string.Empty ) );
		List<FileVersion> known = History.GetFileVersions( DestinationId ).ToList();
		foreach ( FileVersion version in known.Where( version => !stored.Contains( version.StorageKey ) ) )
		{
			History.DeleteFileVersion( DestinationId, version.StorageKey );
		}
		stored.ExceptWith( known.Select( version => version.StorageKey ) );
		foreach ( string key in stored.Where( key => key.StartsWith( Prefix, StringComparison.Ordinal ) ) )
		{
			StoredVersionHeader header;
			using ( Stream content = Storage.OpenRead( key ) )
			{
				header = StoredVersionHeader.Read( content );
			}
			if ( header != null )
			{
				History.AddFileVersion( DestinationId, Guid.Empty, new FileVersion { HistoryPath = header.SourcePath, StorageKey = key, ModifyDateUTC = header.ModifyDateUTC,
					OriginalSize = header.OriginalSize, CompressedSize = Storage.GetSize( key ), IsCompressed = header.IsCompressed, IsEncrypted = header.IsEncrypted } );
			}
		}
	}

	/// <summary>
	/// The encryption of a backup: none when it is off, AES-128 when no algorithm is chosen.
	/// </summary>
	public static EncryptionSettings EncryptionOf( bool useEncryption, EncryptionAlgorithm algorithm, int keySize )
	{
		return useEncryption ? new EncryptionSettings { Algorithm = algorithm == EncryptionAlgorithm.None ? EncryptionAlgorithm.AES128 : algorithm, KeySize = keySize } : null;
	}

	/// <summary>
	/// Opens the stored data of the file version with the given history id: its content, unless
	/// <see cref="AdvancedOptions.DoNotDecompressDecrypt"/> asks for the object as stored; null when
	/// history holds no such version.
	/// </summary>
	public Stream OpenVersion( long versionId )
	{
		FileVersion version = History.GetFileVersion( versionId );
		if ( version == null )
		{
			return null;
		}
		Stream stored = Storage.OpenRead( version.StorageKey );
		if ( AdvancedOptions.Instance.DoNotDecompressDecrypt )
		{
			return stored;
		}
		StoredVersionHeader header;
		return StoredVersion.OpenContent( stored, AdvancedOptions.Instance.DecryptionPassword, out header );
	}

	/// <summary>
	/// The backup folders (BackupPath values) at the top of the storage: the folders whose names start
	/// with the engine's prefix, without it.
	/// </summary>
	public string[] GetBackupPaths()
	{
		return Storage.List( EngineSettings.S3FolderPrefix )
			.Where( key => key.IndexOf( '/' ) > 0 )
			.Select( key => key.Substring( EngineSettings.S3FolderPrefix.Length, key.IndexOf( '/' ) - EngineSettings.S3FolderPrefix.Length ) )
			.Distinct()
			.ToArray();
	}

	/// <summary>
	/// The keys under the key prefix, each split into the parts after the prefix.
	/// </summary>
	public IEnumerable<string[]> ListParts( string keyPrefix )
	{
		return Storage.List( keyPrefix ).Select( key => key.Substring( keyPrefix.Length ).Split( '/' ) );
	}
}
