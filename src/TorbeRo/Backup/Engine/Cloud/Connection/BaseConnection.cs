using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Base;
using TorbeRo.Client.Options;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// A storage account: where backups are written. Each storage type derives from it.
	/// </summary>
	[XmlInclude( typeof( SGConnection ) )]
	[XmlInclude( typeof( FileSystemConnection ) )]
	[XmlInclude( typeof( AzureConnection ) )]
	[XmlInclude( typeof( GoogleConnection ) )]
	[XmlInclude( typeof( BackblazeConnection ) )]
	[XmlInclude( typeof( S3CommonConnection ) )]
	[XmlInclude( typeof( S3Connection ) )]
	[XmlInclude( typeof( GlacierConnection ) )]
	[XmlInclude( typeof( GlacierChineseConnection ) )]
	[XmlInclude( typeof( MinioConnection ) )]
	[XmlInclude( typeof( ScalityConnection ) )]
	[XmlInclude( typeof( S3CompatibleConnection ) )]
	[XmlInclude( typeof( IDCFrontierConnection ) )]
	[XmlInclude( typeof( DunkelConnection ) )]
	[XmlInclude( typeof( WasabiConnection ) )]
	[XmlInclude( typeof( TiscaliConnection ) )]
	[XmlInclude( typeof( HostEuropeConnection ) )]
	[XmlInclude( typeof( DreamObjectsConnection ) )]
	[XmlInclude( typeof( SeewebConnection ) )]
	[XmlInclude( typeof( ConnectriaConnection ) )]
	[XmlInclude( typeof( WalrusConnection ) )]
	[XmlInclude( typeof( GreenQloudConnection ) )]
	[XmlInclude( typeof( OpenStackConnection ) )]
	[XmlInclude( typeof( RackspaceConnection ) )]
	[XmlInclude( typeof( ClodoConnection ) )]
	[XmlInclude( typeof( HPCloudConnection ) )]
	[XmlInclude( typeof( HPHelionConnection ) )]
	public abstract class BaseConnection
	{
		/// <summary>
		/// Appended to a stored file's path to name the file that holds its differential data.
		/// </summary>
		public const string DifferentialDataFileName = "$diffdata";

		private string backupPrefix;

		protected BaseConnection()
		{
			ID = Guid.NewGuid();
		}

		public Guid ID { get; set; }

		/// <summary>
		/// The account's ID as text, as the account ID option gives it.
		/// </summary>
		[XmlIgnore]
		public string AccountID { get { return ID.ToString(); } }

		public string DisplayName { get; set; }

		public bool UseSSL { get; set; }

		/// <summary>
		/// The bucket (or container) the backups go to; file system accounts have none.
		/// </summary>
		public string Bucket { get; set; }

		/// <summary>
		/// The folder under the bucket that holds this machine's backups (by default the machine
		/// name).
		/// </summary>
		public string BackupPath { get; set; }

		/// <summary>
		/// The storage prefix of the backups: the engine's folder prefix, BackupPath and the
		/// delimiter, unless set otherwise.
		/// </summary>
		[XmlIgnore]
		public string BackupPrefix
		{
			get { return backupPrefix ?? EngineSettings.S3FolderPrefix + BackupPath + Delimeter; }
			set { backupPrefix = value; }
		}

		/// <summary>
		/// The separator of folders in the storage's paths.
		/// </summary>
		[XmlIgnore]
		public virtual string Delimeter { get { return "/"; } }

		/// <summary>
		/// True for an account whose backups may be read but not written.
		/// </summary>
		public bool IsRestoreOnly { get; set; }

		/// <summary>
		/// True for an account that holds no backups (a cloud it restores machines to).
		/// </summary>
		[XmlIgnore]
		public virtual bool NonStorageConnection { get { return false; } }

		[XmlIgnore]
		public virtual bool IsSupportSSL { get { return true; } }

		/// <summary>
		/// Opens stored files in shared mode even when another program holds them.
		/// </summary>
		[XmlIgnore]
		public bool ForceSharing { get; set; }

		/// <summary>
		/// The file settings that sessions on this account use, as SetBackupOptions left them.
		/// </summary>
		[XmlIgnore]
		public IBackupFileSettings BackupOptions { get; private set; }

		/// <summary>
		/// Whether sessions on this account use the advanced backup format.
		/// </summary>
		[XmlIgnore]
		public bool UseAdvancedFormat { get; private set; }

		/// <summary>
		/// True for an account read from an export of accounts rather than from the settings.
		/// </summary>
		[XmlIgnore]
		public bool FromExport { get; set; }

		public abstract CloudType Type { get; }

		public virtual ConnectionSettings GetSettings()
		{
			return new ConnectionSettings { CloudType = Type };
		}

		/// <summary>
		/// Decrypts the account's secret properties (its key, password or secret), which an export
		/// keeps encrypted; an account type without a secret has nothing to do.
		/// </summary>
		public virtual void LoadEncryptedProperties()
		{
		}

		public override string ToString()
		{
			return DisplayName;
		}

		/// <summary>
		/// A copy of the account (same ID) whose fields can be changed without touching this one.
		/// </summary>
		public BaseConnection Clone()
		{
			return (BaseConnection)MemberwiseClone();
		}

		public void SetBackupOptions( bool useAdvancedFormat, IBackupFileSettings settings )
		{
			UseAdvancedFormat = useAdvancedFormat;
			BackupOptions = settings;
		}

		/// <summary>
		/// The account's storage: the cloud's bucket, or a folder for a file system account.
		/// </summary>
		public virtual IAccountStorage OpenStorage()
		{
			return CloudStorage.Open( this );
		}

		/// <summary>
		/// Whether the storage can be reached with the account's credentials: the bucket must exist,
		/// and a probe written to it must read back (a restore-only account is only listed).
		/// Throws with the reason when the bucket is missing.
		/// </summary>
		public virtual bool IsValid()
		{
			if ( !CloudStorage.BucketExists( Bucket ) )
				throw new InvalidOperationException( string.Format( "The bucket '{0}' does not exist.", Bucket ) );
			return ProbeStorage();
		}

		/// <summary>
		/// The bytes the files in the account's storage take.
		/// </summary>
		public long GetUsedSpace()
		{
			var storage = OpenStorage();
			return storage.List( string.Empty ).Sum( k => storage.GetSize( k ) );
		}

		/// <summary>
		/// Lists the storage and, unless the account is restore-only, writes, reads back and deletes
		/// a probe at its top.
		/// </summary>
		protected bool ProbeStorage()
		{
			var storage = OpenStorage();
			storage.List( BackupPrefix );
			if ( IsRestoreOnly )
				return true;
			var key = ".connection-test-" + Guid.NewGuid().ToString( "N" );
			var probe = Guid.NewGuid().ToByteArray();
			storage.Write( key, new MemoryStream( probe ) );
			try
			{
				var read = new MemoryStream();
				using ( var stream = storage.OpenRead( key ) )
					stream.CopyTo( read );
				return read.ToArray().SequenceEqual( probe );
			}
			finally
			{
				storage.Delete( key );
			}
		}

		/// <summary>
		/// Every backup folder (BackupPath value) found in the bucket.
		/// </summary>
		public virtual string[] GetAllBackupPaths()
		{
			return new BackupStorage( this ).GetBackupPaths();
		}

		/// <summary>
		/// The storage service that holds the account's files.
		/// </summary>
		public virtual IStorageServer GetServer()
		{
			return new AccountStorageServer();
		}

		/// <summary>
		/// Where in the storage the file version the context describes is kept.
		/// </summary>
		public virtual CloudPath GetCloudPath( CloudFileContext context )
		{
			return new CloudPath( "/" + context.GetStorageKey() );
		}

		/// <summary>
		/// The client of the account's cloud that virtual machines are restored with; its type
		/// depends on the cloud.
		/// </summary>
		public virtual object CreateCloudInstance()
		{
			throw new NotSupportedException( "The account " + DisplayName + " is not one virtual machines are restored to." );
		}
	}

	/// <summary>
	/// What the engine needs to know of an account's storage service.
	/// </summary>
	public class ConnectionSettings
	{
		public CloudType CloudType { get; set; }
	}

	/// <summary>
	/// An account of the managed backup service's storage.
	/// </summary>
	public class SGConnection : BaseConnection
	{
		public string SGLogin { get; set; }

		public string SGPassword { get; set; }

		public override CloudType Type { get { return CloudType.s3; } }

		public override void LoadEncryptedProperties()
		{
			SGPassword = Settings.Decrypt( SGPassword );
		}
	}
}
