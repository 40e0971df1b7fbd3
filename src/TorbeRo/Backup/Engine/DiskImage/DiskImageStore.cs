using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TorbeRo.Backup.DiskImage.data;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Base.Encryption;
using TorbeRo.Base.StreamImpl;

namespace TorbeRo.Backup.Engine.DiskImage
{
	/// <summary>
	/// Disk-image backups in the account's storage, as file versions of <see cref="BackupStorage"/>'s
	/// layout. A run of an image plan stores, all under one version name (its backup time), one file
	/// per disk, <c>$DiskImage/&lt;plan id&gt;/&lt;disk id&gt;</c>, compressed and encrypted as the plan
	/// says, and last its manifest, <c>$DiskImage/&lt;plan id&gt;/backup.xml</c> (a
	/// <see cref="DiskImageManifest"/>, never encrypted), so that a backup is seen once it is complete.
	/// The content of a disk's version is block-level: "TBI1", block size (Int32), disk capacity
	/// (Int64), full (Boolean), revision (Int32), then blocks of offset on the disk (Int64), length
	/// (Int32) and bytes, ended by offset -1. A full version holds every block of the disk's header and
	/// enabled volumes, a later (incremental) one the blocks changed since the plan's previous backup.
	/// </summary>
	public static class DiskImageStore
	{
		public const string Root = "$DiskImage";
		public const string ManifestName = "backup.xml";
		public const string Magic = "TBI1";

		private static readonly XmlSerializer Serializer = new XmlSerializer( typeof( DiskImageManifest ) );

		/// <summary>
		/// The source path under which the plan's disk is stored.
		/// </summary>
		public static string DiskFile( Guid planId, Guid diskId )
		{
			return Root + "/" + planId + "/" + diskId;
		}

		public static string ManifestFile( Guid planId )
		{
			return Root + "/" + planId + "/" + ManifestName;
		}

		/// <summary>
		/// Every manifest stored in the account, oldest first.
		/// </summary>
		public static List<DiskImageManifest> ReadManifests( BackupStorage storage, string password )
		{
			string rootKey = storage.FileKey( Root ) + "/";
			return storage.ListParts( rootKey )
				.Where( parts => parts.Length == 3 && parts[ 1 ] == ManifestName && BackupStorage.IsVersionName( parts[ 2 ] ) )
				.Select( parts => ReadManifest( storage, rootKey + string.Join( "/", parts ), password ) )
				.OrderBy( manifest => manifest.BackupDateUTC )
				.ToList();
		}

		private static DiskImageManifest ReadManifest( BackupStorage storage, string key, string password )
		{
			StoredVersionHeader header;
			using ( Stream content = StoredVersion.OpenContent( storage.Storage.OpenRead( key ), password, out header ) )
			{
				var manifest = (DiskImageManifest)Serializer.Deserialize( content );
				manifest.StorageKey = key;
				manifest.StoredSize = storage.Storage.GetSize( key );
				return manifest;
			}
		}

		/// <summary>
		/// Stores the content as the version of the source path at the backup time and records it in
		/// history; encryption null stores it unencrypted.
		/// </summary>
		public static FileVersion Store( BackupStorage storage, Guid planId, string sourcePath, DateTime backupTimeUtc, Stream content,
			bool compress, EncryptionSettings encryption, string password )
		{
			return storage.Store( planId, new FileVersion
			{
				HistoryPath = sourcePath,
				StorageKey = storage.FileKey( sourcePath ) + "/" + BackupStorage.NewVersionName( backupTimeUtc ),
				ModifyDateUTC = backupTimeUtc,
				OriginalSize = content.Length,
				IsCompressed = compress
			}, content, encryption, password );
		}

		/// <summary>
		/// Stores the manifest of a run, at its backup time.
		/// </summary>
		public static void StoreManifest( BackupStorage storage, DiskImageManifest manifest, bool compress )
		{
			using ( var content = new MemoryStream() )
			{
				Serializer.Serialize( content, manifest );
				content.Position = 0;
				FileVersion stored = Store( storage, manifest.PlanId, ManifestFile( manifest.PlanId ), manifest.BackupDateUTC, content, compress, null, null );
				manifest.StorageKey = stored.StorageKey;
				manifest.StoredSize = stored.CompressedSize;
			}
		}

		/// <summary>
		/// A version of a disk's file as the block-level version its manifest describes, with its
		/// history record; any other version as it is.
		/// </summary>
		public static BackupVersion Wrap( BackupStorage storage, BackupTarget target, BackupVersion version )
		{
			string[] parts = ( version.HistoryPath ?? string.Empty ).Split( '/' );
			Guid planId;
			if ( parts.Length != 3 || parts[ 0 ] != Root || parts[ 2 ] == ManifestName || !Guid.TryParse( parts[ 1 ], out planId ) )
			{
				return version;
			}
			string versionName = version.StorageKey.Substring( version.StorageKey.LastIndexOf( '/' ) + 1 );
			string manifestKey = storage.FileKey( ManifestFile( planId ) ) + "/" + versionName;
			if ( !storage.Storage.Exists( manifestKey ) )
			{
				return version;
			}
			DiskImageManifestFile file = ReadManifest( storage, manifestKey, null ).Files.FirstOrDefault( entry => entry.StorageKey == version.StorageKey );
			if ( file == null )
			{
				return version;
			}
			FileVersion record = storage.History.GetFileVersions( storage.DestinationId ).FirstOrDefault( entry => entry.StorageKey == version.StorageKey )
				?? new FileVersion { HistoryPath = version.HistoryPath, StorageKey = version.StorageKey };
			record.IsBlockLevel = true;
			record.BlockLevelRevision = file.Revision;
			return new VersionWrapper( target, version.HistoryPath, record )
			{
				StorageKey = version.StorageKey,
				CompressedSize = version.CompressedSize,
				ModifyDateUTC = version.ModifyDateUTC,
				IsCompressed = version.IsCompressed,
				IsEncrypted = version.IsEncrypted,
				HistoryPath = version.HistoryPath,
				IsBroken = version.IsBroken,
				IsBlockLevel = true,
				IsBlockLevelFullVersion = file.IsFull,
				BlockLevelRevision = file.Revision
			};
		}
	}

	/// <summary>
	/// What a run of an image plan stored: its disks (as they were, the backed-up ones and their
	/// volumes enabled) and a file per disk.
	/// </summary>
	public class DiskImageManifest
	{
		public Guid PlanId { get; set; }

		public string PlanName { get; set; }

		public DateTime BackupDateUTC { get; set; }

		/// <summary>
		/// Whether every disk's file is a full version.
		/// </summary>
		public bool IsFull { get; set; }

		public DiskInfo DiskInfo { get; set; } = new DiskInfo();

		public List<DiskImageManifestFile> Files { get; set; } = new List<DiskImageManifestFile>();

		[XmlIgnore]
		public string StorageKey { get; set; }

		[XmlIgnore]
		public long StoredSize { get; set; }
	}

	/// <summary>
	/// One disk's stored file of a run, with the hashes of all the disk's blocks as they were then.
	/// </summary>
	public class DiskImageManifestFile
	{
		public Guid DiskId { get; set; }

		public string HistoryPath { get; set; }

		public string StorageKey { get; set; }

		public long StoredSize { get; set; }

		public bool IsFull { get; set; }

		/// <summary>
		/// 0 for a full version, one more than the previous version's for an incremental one.
		/// </summary>
		public int Revision { get; set; }

		public int BlockSize { get; set; }

		public long Capacity { get; set; }

		/// <summary>
		/// Base64 of a record per block: offset (Int64), length (Int32), SHA-1 of the bytes (20 bytes).
		/// </summary>
		public string BlockHashes { get; set; }
	}
}
