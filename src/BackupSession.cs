using System;
using System.Collections.Generic;
using System.Linq;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;

/// <summary>
/// A connection to an account's storage, for browsing, deleting and copying what it holds.
/// </summary>
public class BackupSession : BackupTarget
{
	private bool allowConnectOffline;
	private bool networkCredentialRequired;
	private bool needChangePassword;
	private bool requestNetworkCredentials;
	private bool discloseDecrypt;
	private bool verifyGoogleAuth;
	private bool interactive;
	private bool licenseLimits;
	private ProductItem editionFeatures;
	private string password;
	private bool passwordEncoded;

	public BackupSession( BaseConnection connection, bool readOnly, bool useCache ) : base( connection )
	{
	}

	/// <summary>
	/// The file at the given path, or else the folder; null when storage holds neither.
	/// </summary>
	public DeletableItem GetFile( string path )
	{
		return (DeletableItem)FindFile( path ) ?? GetFolder( path );
	}

	/// <summary>
	/// The file at the given path (its source path), with its versions (a plain copy as its one
	/// version), or null when storage holds none.
	/// </summary>
	public FileItem FindFile( string path )
	{
		BackupStorage storage = GetStorage();
		string fileKey = storage.FileKey( path ) + "/";
		List<BackupVersion> versions = storage.ListParts( fileKey )
			.Where( parts => parts.Length == 1 && BackupStorage.IsVersionName( parts[ 0 ] ) )
			.Select( parts => storage.ReadVersion( this, path, fileKey + parts[ 0 ] ) )
			.ToList();
		if ( versions.Count == 0 && storage.Storage.Exists( storage.FileKey( path ) ) )
		{
			// A simple backup's plain copy: a file with one version.
			versions.Add( storage.ReadVersion( this, path, storage.FileKey( path ) ) );
		}
		return versions.Count == 0 ? null : new FileItem( this, path, versions );
	}

	/// <summary>
	/// The folder at the given path (a source folder; empty or "/" for the top of the backups), or
	/// null when storage holds none.
	/// </summary>
	public FolderItem GetFolder( string path )
	{
		BackupStorage storage = GetStorage();
		string keyPrefix = BackupStorage.KeyOf( path ).Length == 0 ? storage.Prefix : storage.FileKey( path ) + "/";
		return storage.Storage.List( keyPrefix ).Count == 0 ? null : new FolderItem( this, path, keyPrefix );
	}

	/// <summary>
	/// The stored files whose names match the wildcard mask (whose source paths do, when the mask
	/// holds a separator), as one item, or null when none match.
	/// </summary>
	public DeletableItem GetFileByMask( string mask )
	{
		BackupStorage storage = GetStorage();
		bool byPath = mask.IndexOfAny( new[] { '/', '\\' } ) >= 0;
		string pattern = byPath ? BackupStorage.KeyOf( mask ) : mask;
		List<FileItem> files = storage.ListParts( storage.Prefix )
			.Where( parts => parts.Length > 1 && BackupStorage.IsVersionName( parts[ parts.Length - 1 ] ) )
			.GroupBy( parts => string.Join( "/", parts, 0, parts.Length - 1 ) )
			.Where( group => Wildcard.Matches( pattern, byPath ? group.Key : group.Key.Substring( group.Key.LastIndexOf( '/' ) + 1 ) ) )
			.Select( group => ReadFile( storage, group.Key, group.Select( parts => parts[ parts.Length - 1 ] ) ) )
			.ToList();
		return files.Count == 0 ? null : new FolderItem( this, mask, files );
	}

	private FileItem ReadFile( BackupStorage storage, string relativeKey, IEnumerable<string> versionNames )
	{
		string fileKey = storage.Prefix + relativeKey + "/";
		string path = storage.ReadVersion( this, null, fileKey + versionNames.First() ).HistoryPath;
		path = string.IsNullOrEmpty( path ) ? "/" + relativeKey : path;
		return new FileItem( this, path, versionNames.Select( name => storage.ReadVersion( this, path, fileKey + name ) ).ToList() );
	}

	/// <summary>
	/// The folder that holds the account's public folders: the top of its bucket or folder.
	/// </summary>
	public FolderItem GetPublicFolder()
	{
		return new FolderItem( this, string.Empty, string.Empty );
	}

	/// <summary>
	/// The account's used space in bytes, as the account list shows it; cached gives the figure
	/// this session read before, if any.
	/// </summary>
	public long GetUsedSpace( bool cached )
	{
		if ( !cached || usedSpace == null )
			usedSpace = Connection.GetUsedSpace();
		return usedSpace.Value;
	}

	private long? usedSpace;

	public void SetAllowConnectOffline( bool value ) { allowConnectOffline = value; }

	public void SetNetworkCredentialRequired( bool value ) { networkCredentialRequired = value; }

	public void SetNeedChangePassword( bool value ) { needChangePassword = value; }

	public void SetRequestNetworkCredentials( bool value ) { requestNetworkCredentials = value; }

	/// <summary>
	/// Whether the session may show the decryption password it was given.
	/// </summary>
	public void SetDiscloseDecrypt( bool value ) { discloseDecrypt = value; }

	public void SetVerifyGoogleAuth( bool value ) { verifyGoogleAuth = value; }

	/// <summary>
	/// Whether the session may prompt the user.
	/// </summary>
	public void SetInteractive( bool value ) { interactive = value; }

	public void SetLicenseLimits( bool value ) { licenseLimits = value; }

	public void SetEditionFeatures( ProductItem value ) { editionFeatures = value; }

	/// <summary>
	/// The password that opens the encrypted backups read through this session.
	/// </summary>
	public string GetPassword() { return password; }

	/// <summary>
	/// Whether <see cref="GetPassword"/> gives the password encoded rather than as typed.
	/// </summary>
	public bool IsPasswordEncoded() { return passwordEncoded; }

	public bool ActionMetadata { get; set; }

	public string DefaultDrive { get; set; }

	public bool DeleteMetadata { get; set; }

	public bool DeleteVssData { get; set; }

	public bool IncludeMountedDriveVolumes { get; set; }

	public bool GetMetadata { get; set; }

	public bool VerifyMetadata { get; set; }

	public bool CompressMetadata { get; set; }

	public System.IO.Compression.CompressionLevel MetadataCompressMode { get; set; }

	/// <summary>
	/// The password that opens the image backups read through this session.
	/// </summary>
	public string BackupPolicy { get { return password; } }
}
