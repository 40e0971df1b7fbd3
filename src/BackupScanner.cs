using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Utils;
using TorbeRo.Base.Encryption;

/// <summary>
/// Receives what a scan or copy reports as it goes.
/// </summary>
public interface IStatusSink
{
}

/// <summary>
/// Scans plan items with a run's backup settings and reports each file that qualifies for upload:
/// one the filters and exclusions let through, modified after the settings' date, and changed
/// (modify time or size) since the version history records last for the target.
/// </summary>
public class BackupScanner : IStatusSink
{
	private readonly IBackupFileSettings settings;
	private readonly BackupTarget target;
	private readonly ICancelable cancelable;

	public BackupScanner( IBackupFileSettings settings, BackupTarget target, Guid planId, ICancelable cancelable )
	{
		this.settings = settings;
		this.target = target;
		this.cancelable = cancelable;
	}

	/// <summary>
	/// Whether files are reported even when their latest version is current.
	/// </summary>
	public bool ForceFull { get; set; }

	/// <summary>
	/// Files modified since this time are reported even when their latest version is current.
	/// </summary>
	public DateTime ReBackupModifiedSinceUTC { get; set; } = DateTime.MaxValue;

	/// <summary>
	/// Counts the files left out as unchanged.
	/// </summary>
	public CopyStatus Status { get; set; } = new CopyStatus();

	/// <summary>
	/// Walks the item, a file or a folder, reporting each file to upload to found and each path that
	/// cannot be read to failed.
	/// </summary>
	public void Scan( PlanItem item, Action<BackupItem> found, Action<string, Exception> failed )
	{
		string path = item.Path;
		if ( path.StartsWith( HistoryPathHelper.UserProfileVariable, StringComparison.OrdinalIgnoreCase ) )
		{
			path = Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ) + path.Substring( HistoryPathHelper.UserProfileVariable.Length );
		}
		if ( File.Exists( path ) )
		{
			if ( !IsExcludedPath( Path.GetFullPath( path ) ) )
			{
				ScanFile( new FileInfo( path ), found, failed );
			}
		}
		else if ( Directory.Exists( path ) )
		{
			ScanFolder( new DirectoryInfo( path ), found, failed );
		}
		else
		{
			failed( path, new FileNotFoundException( "The path to back up does not exist: " + path, path ) );
		}
	}

	private void ScanFolder( DirectoryInfo folder, Action<BackupItem> found, Action<string, Exception> failed )
	{
		FileSystemInfo[] entries;
		try
		{
			entries = folder.GetFileSystemInfos();
		}
		catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException )
		{
			failed( folder.FullName, e );
			return;
		}
		foreach ( FileSystemInfo entry in entries.OrderBy( entry => entry.Name, StringComparer.Ordinal ) )
		{
			if ( cancelable.IsCanceled )
			{
				return;
			}
			if ( IsExcluded( entry ) )
			{
				continue;
			}
			var subfolder = entry as DirectoryInfo;
			if ( subfolder != null )
			{
				if ( ( subfolder.Attributes & FileAttributes.ReparsePoint ) == 0 )
				{
					ScanFolder( subfolder, found, failed );
				}
			}
			else
			{
				ScanFile( (FileInfo)entry, found, failed );
			}
		}
	}

	/// <summary>
	/// Whether the folder exclusions (a full path leaves out what is at or under it, a name every
	/// folder of that name) or the hidden and system rule leave the entry out.
	/// </summary>
	private bool IsExcluded( FileSystemInfo entry )
	{
		if ( !settings.BackupFilter.IncludeSystemAndHidden && ( entry.Attributes & ( FileAttributes.Hidden | FileAttributes.System ) ) != 0 )
		{
			return true;
		}
		return IsExcludedPath( entry.FullName ) || entry is DirectoryInfo && settings.ExcludeFodlerList
			.Any( excluded => !Path.IsPathRooted( excluded ) && string.Equals( entry.Name, excluded.Trim(), StringComparison.OrdinalIgnoreCase ) );
	}

	private bool IsExcludedPath( string path )
	{
		path = path.TrimEnd( Path.DirectorySeparatorChar );
		foreach ( string excluded in settings.ExcludeFodlerList.Where( excluded => !string.IsNullOrWhiteSpace( excluded ) && Path.IsPathRooted( excluded ) ) )
		{
			string root = Path.GetFullPath( excluded ).TrimEnd( Path.DirectorySeparatorChar );
			if ( string.Equals( path, root, StringComparison.OrdinalIgnoreCase ) || path.StartsWith( root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase ) )
			{
				return true;
			}
		}
		return false;
	}

	private void ScanFile( FileInfo file, Action<BackupItem> found, Action<string, Exception> failed )
	{
		if ( !Wildcard.Passes( settings.BackupFilter, file.Name ) )
		{
			return;
		}
		try
		{
			DateTime modified = file.LastWriteTimeUtc;
			if ( settings.BackupOnlyAfterUTC.HasValue && modified <= settings.BackupOnlyAfterUTC.Value )
			{
				return;
			}
			BackupStorage storage = target.GetStorage();
			FileVersion latest = ForceFull || modified >= ReBackupModifiedSinceUTC ? null : storage.History.GetLatestVersion( storage.DestinationId, file.FullName );
			if ( latest != null && latest.ModifyDateUTC.Ticks == modified.Ticks && latest.OriginalSize == file.Length )
			{
				Status.ExistingFilesSkipCount++;
				return;
			}
			bool compress = settings.UseCompression && Wildcard.Passes( settings.CompressionFilter, file.Name );
			found( new FileUploadItem( file.FullName, file.Length, modified, settings, compress ) );
		}
		catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException )
		{
			failed( file.FullName, e );
		}
	}
}

/// <summary>
/// A local file that a copy job stores as a new version (or, in simple mode, as a plain copy).
/// </summary>
public class FileUploadItem : CopyItem
{
	private readonly DateTime modifyDateUtc;
	private readonly IBackupFileSettings settings;
	private readonly bool compress;

	public FileUploadItem( string path, long size, DateTime modifyDateUtc, IBackupFileSettings settings, bool compress ) : base( path, size )
	{
		this.modifyDateUtc = modifyDateUtc;
		this.settings = settings;
		this.compress = compress;
	}

	public override long Copy( BackupStorage storage, Guid planId )
	{
		var version = new FileVersion
		{
			HistoryPath = GetPath(),
			ModifyDateUTC = modifyDateUtc,
			OriginalSize = GetSize(),
			IsCompressed = compress && !settings.IsSimple
		};
		using ( Stream source = OpenSource() )
		{
			if ( settings.IsSimple )
			{
				string root = string.IsNullOrEmpty( settings.CustomPath ) ? storage.Prefix : BackupStorage.KeyOf( settings.CustomPath ) + "/";
				version.StorageKey = root + BackupStorage.KeyOf( GetPath() );
				version.CompressedSize = source.Length;
				storage.Storage.Write( version.StorageKey, TorbeRo.Backup.Engine.EngineSettings.Instance.Bandwidth.Limit( source ) );
				storage.History.AddFileVersion( storage.DestinationId, planId, version );
				return version.CompressedSize;
			}
			if ( settings.UseEncryption && string.IsNullOrEmpty( settings.EncryptionPassword ) )
			{
				throw new InvalidKeyException( "Encryption is on but no encryption password is set." );
			}
			version.StorageKey = storage.FileKey( GetPath() ) + "/" + BackupStorage.NewVersionName( DateTime.UtcNow );
			return storage.Store( planId, version, source, BackupStorage.EncryptionOf( settings.UseEncryption, settings.EncryptionAlgorithm, settings.EncryptionKeySize ), settings.EncryptionPassword ).CompressedSize;
		}
	}

	private Stream OpenSource()
	{
		try
		{
			return new FileStream( GetPath(), FileMode.Open, FileAccess.Read, FileShare.Read );
		}
		catch ( IOException ) when ( settings.UseShareReadWriteModeOnError )
		{
			return new FileStream( GetPath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
		}
	}
}

/// <summary>
/// File name masks with * and ?, compared without regard to case.
/// </summary>
public static class Wildcard
{
	public static bool Matches( string mask, string name )
	{
		string pattern = "^" + Regex.Escape( mask.Trim() ).Replace( "\\*", ".*" ).Replace( "\\?", "." ) + "$";
		return Regex.IsMatch( name, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
	}

	/// <summary>
	/// Whether the filter lets the name through: an include filter with masks when one matches, an
	/// exclude filter when none does, otherwise always.
	/// </summary>
	public static bool Passes( FilterSettings filter, string name )
	{
		switch ( filter.FilterType )
		{
			case FilterTypes.Include:
				return filter.Filters.Count == 0 || filter.Filters.Any( mask => Matches( mask, name ) );
			case FilterTypes.Exclude:
				return !filter.Filters.Any( mask => Matches( mask, name ) );
			default:
				return true;
		}
	}
}

/// <summary>
/// The scan of a plan copy's destination.
/// </summary>
public class FolderBackupTask : BackupScanner
{
	public FolderBackupTask( IBackupFileSettings settings, BackupTarget target, Guid planId, ICancelable cancelable )
		: base( settings, target, planId, cancelable )
	{
	}
}
