using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.WebService.MBS;
using TorbeRo.Base;
using TorbeRo.Client.Options;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// The engine's settings, kept as one XML file in the engine's data folder: by default a folder
	/// under the user's local application data, or the folder of the file given with
	/// -engineconfigfile.
	/// </summary>
	public class EngineSettings
	{
		public const string SettingsFileName = "enginesettings.xml";

		/// <summary>
		/// The name of the history database file.
		/// </summary>
		public const string DATABASE_FILENAME = "history.db";

		private static EngineSettings instance;
		private static string settingsFile;
		private static string dataFolder;
		private static string loadedFrom;
		private static DateTime loadedStamp;
		private static bool watchSettings;

		private readonly List<NetworkCredentialsSettings> connectedShares = new List<NetworkCredentialsSettings>();

		public EngineSettings()
		{
			Accounts = new List<BaseConnection>();
			Proxer = new ProxySettings();
			NetworkShares = new List<NetworkCredentialsSettings>();
			NotificationSettings = new EngineNotificationSettings();
			Bandwidth = new BandwidthSettings();
			LoggingLevel = LoggingLevel.Info;
			LogMaxSizeRollBackups = 10;
			ChunkSizeKB = 10 * 1024;
			RealSimultaneousTransfers = 5;
			AllowConsole = true;
			DefaultRetentionTime = TimeSpan.MaxValue;
			DefaultRetentionDelay = TimeSpan.MaxValue;
			HistoryDefaultRetentionTime = TimeSpan.MaxValue;
			DefaultRetentionNumberOfVersions = int.MaxValue;
			DefaultRetentionNumberOfHistoryRecords = int.MaxValue;
		}

		public static string ProductName { get { return "TorbeRo Backup"; } }

		public static string ApplicationName { get { return "TorbeRo.Backup"; } }

		public static string SupportEmail { get { return "support@torbero.example"; } }

		/// <summary>
		/// The name of the Windows service that runs the plans.
		/// </summary>
		public static string ServiceName { get { return ApplicationName + ".Service"; } }

		/// <summary>
		/// The name of the Windows service of the remote management.
		/// </summary>
		public static string RMServiceName { get { return ApplicationName + ".RemoteManagement"; } }

		/// <summary>
		/// The prefix of the folders the engine keeps for itself at the top of a storage.
		/// </summary>
		public static string S3FolderPrefix { get { return "TorbeRo_"; } }

		/// <summary>
		/// The folder the program is installed in; a provider's files go beside it.
		/// </summary>
		public static string TordaFenFolder { get { return AppDomain.CurrentDomain.BaseDirectory; } }

		/// <summary>
		/// The data folder shared by all users of the machine.
		/// </summary>
		public static string CommonSettingsFolder
		{
			get { return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), ApplicationName ); }
		}

		/// <summary>
		/// The engine's data folder: settings, plans, licence data, history and logs live here. Setting
		/// it moves the settings file there too.
		/// </summary>
		public static string DefaultSettingsFolder
		{
			get { return dataFolder ?? Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), ApplicationName ); }
			set
			{
				dataFolder = value;
				settingsFile = null;
			}
		}

		public static string FileName { get { return settingsFile ?? Path.Combine( DefaultSettingsFolder, SettingsFileName ); } }

		/// <summary>
		/// The settings, read again when another process changed the file after the start-up (see
		/// UIInitWaitNoMoreRequired).
		/// </summary>
		public static EngineSettings Instance
		{
			get
			{
				if ( instance == null || watchSettings && loadedFrom == FileName && Stamp( FileName ) != loadedStamp )
					instance = Load( FileName );
				return instance;
			}
		}

		/// <summary>
		/// The history database in use: in the chosen database folder, or in the data folder.
		/// </summary>
		public static string CurrentDatabaseFilePath
		{
			get
			{
				var folder = Instance.DatabaseFilePath;
				return Path.Combine( string.IsNullOrEmpty( folder ) ? DefaultSettingsFolder : folder, DATABASE_FILENAME );
			}
		}

		/// <summary>
		/// Ends the start-up: from now on a change of the settings file by another process is read
		/// again the next time the settings are asked for.
		/// </summary>
		public static void UIInitWaitNoMoreRequired()
		{
			watchSettings = true;
		}

		/// <summary>
		/// Stops reading the settings file again when it changes (before its folder is removed).
		/// </summary>
		public static void DisableSettingsWatcher()
		{
			watchSettings = false;
		}

		private static DateTime Stamp( string file )
		{
			return File.Exists( file ) ? File.GetLastWriteTimeUtc( file ) : DateTime.MinValue;
		}

		/// <summary>
		/// Reads the settings from the given file, which from then on is the one saved to; its folder
		/// becomes the data folder.
		/// </summary>
		public static void LoadUserEngineSettings( string file )
		{
			settingsFile = Path.GetFullPath( file );
			dataFolder = Path.GetDirectoryName( settingsFile );
			instance = Load( settingsFile );
		}

		private static EngineSettings Load( string file )
		{
			loadedFrom = file;
			loadedStamp = Stamp( file );
			if ( !File.Exists( file ) )
				return new EngineSettings();
			using ( var stream = File.OpenRead( file ) )
				return (EngineSettings)new XmlSerializer( typeof( EngineSettings ) ).Deserialize( stream );
		}

		public static void Save( bool notify )
		{
			var settings = instance ?? Instance;
			Directory.CreateDirectory( Path.GetDirectoryName( FileName ) );
			using ( var stream = File.Create( FileName ) )
				new XmlSerializer( typeof( EngineSettings ) ).Serialize( stream, settings );
			loadedFrom = FileName;
			loadedStamp = Stamp( FileName );
		}

		public static string GetEngineVersion()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		/// <summary>
		/// The build type: the code of the edition in use.
		/// </summary>
		public static string GetMBSProductType()
		{
			return LicensedProduct.Current.Code;
		}

		/// <summary>
		/// The managed-backup owner this installation belongs to (empty when none).
		/// </summary>
		public static Guid SGOwnerID { get { return Instance.OwnerID; } }

		public Guid OwnerID { get; set; }

		public List<BaseConnection> Accounts { get; set; }

		public ProxySettings Proxer { get; set; }

		public string MBSUser { get; set; }

		public string MBSPassword { get; set; }

		/// <summary>
		/// 0: user and password; 1: the AD bridge; 2: the bridge-less token.
		/// </summary>
		public int MBSWindowsAuthentication { get; set; }

		public string MBSWindowsEndpoint { get; set; }

		/// <summary>
		/// The address of the managed-backup web service; empty for its default address.
		/// </summary>
		public string MBSEndpoint { get; set; }

		public string MBSUserDisplayName { get; set; }

		[XmlIgnore]
		public bool IsMBSConnectionDefined { get { return !string.IsNullOrEmpty( MBSUser ); } }

		/// <summary>
		/// A random value encrypted with the master password, or empty when none is set.
		/// </summary>
		public string MasterPassword { get; set; }

		/// <summary>
		/// Whether commands need the master password, once one is set (an option of the desktop
		/// program; no command of this one sets it).
		/// </summary>
		public bool UseMasterPasswordForCLI { get; set; }

		/// <summary>
		/// Whether the password decrypts the stored master password value.
		/// </summary>
		public bool IsMasterPasswordValid( string password )
		{
			try
			{
				JsonReader.DecryptByPassword( MasterPassword, password );
				return true;
			}
			catch ( System.Security.Cryptography.CryptographicException )
			{
				return false;
			}
		}

		public List<NetworkCredentialsSettings> NetworkShares { get; set; }

		/// <summary>
		/// The mail server and addresses notifications are sent with.
		/// </summary>
		public EngineNotificationSettings NotificationSettings { get; set; }

		public BandwidthSettings Bandwidth { get; set; }

		public LoggingLevel LoggingLevel { get; set; }

		/// <summary>
		/// How many rolled-over log files are kept.
		/// </summary>
		public int LogMaxSizeRollBackups { get; set; }

		[XmlIgnore]
		public string LogFolder { get { return Path.Combine( DefaultSettingsFolder, "Logs" ); } }

		/// <summary>
		/// The folder the cloud-storage stand-in keeps its buckets in; empty means the data folder's
		/// CloudStorage folder.
		/// </summary>
		public string CloudStorageRoot { get; set; }

		/// <summary>
		/// The folder support's upload stand-in stores uploads in; empty means the data folder's
		/// SupportUploads folder.
		/// </summary>
		public string SupportUploadFolder { get; set; }

		/// <summary>
		/// The folder the SQL Server stand-in keeps its instances in; empty means the data folder's
		/// SqlServer folder.
		/// </summary>
		public string SqlServerRoot { get; set; }

		/// <summary>
		/// The folder whose disk-image files the disk stand-in presents as this machine's disks; empty
		/// means the data folder's Disks folder.
		/// </summary>
		public string DiskImageFolder { get; set; }

		[XmlIgnore]
		public string CommandLineLogFilePath { get { return Path.Combine( LogFolder, "CommandLine.log" ); } }

		/// <summary>
		/// The folder of the history database; empty for the data folder.
		/// </summary>
		public string DatabaseFilePath { get; set; }

		/// <summary>
		/// The local folder SQL Server backups are written to before they are uploaded.
		/// </summary>
		public string MSSQLLocalFolder { get; set; }

		public int ChunkSizeKB { get; set; }

		public int RealSimultaneousTransfers { get; set; }

		/// <summary>
		/// Whether the command line may be used (see the console command).
		/// </summary>
		public bool AllowConsole { get; set; }

		public bool DisableAutoUpdate { get; set; }

		/// <summary>
		/// Accept any server certificate, valid or not.
		/// </summary>
		public bool IgnoreSSLValidation { get; set; }

		/// <summary>
		/// How long a deleted file's versions are kept; TimeSpan.MaxValue keeps them for ever.
		/// </summary>
		[XmlIgnore]
		public TimeSpan DefaultRetentionTime { get; set; }

		/// <summary>
		/// How long the engine waits before it deletes what retention no longer keeps.
		/// </summary>
		[XmlIgnore]
		public TimeSpan DefaultRetentionDelay { get; set; }

		[XmlIgnore]
		public TimeSpan HistoryDefaultRetentionTime { get; set; }

		[XmlElement( "DefaultRetentionTime" )]
		public string DefaultRetentionTimeText
		{
			get { return XmlConvert.ToString( DefaultRetentionTime ); }
			set { DefaultRetentionTime = XmlConvert.ToTimeSpan( value ); }
		}

		[XmlElement( "DefaultRetentionDelay" )]
		public string DefaultRetentionDelayText
		{
			get { return XmlConvert.ToString( DefaultRetentionDelay ); }
			set { DefaultRetentionDelay = XmlConvert.ToTimeSpan( value ); }
		}

		[XmlElement( "HistoryDefaultRetentionTime" )]
		public string HistoryDefaultRetentionTimeText
		{
			get { return XmlConvert.ToString( HistoryDefaultRetentionTime ); }
			set { HistoryDefaultRetentionTime = XmlConvert.ToTimeSpan( value ); }
		}

		/// <summary>
		/// How many versions of a file are kept; int.MaxValue keeps all.
		/// </summary>
		public int DefaultRetentionNumberOfVersions { get; set; }

		public int DefaultRetentionNumberOfHistoryRecords { get; set; }

		/// <summary>
		/// Checks server certificates from now on, accepting invalid ones when IgnoreSSLValidation is
		/// set.
		/// </summary>
		public void SslCertificateSubscribe()
		{
			ServicePointManager.ServerCertificateValidationCallback = ValidateCertificate;
		}

		private static bool ValidateCertificate( object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors )
		{
			return errors == SslPolicyErrors.None || Instance.IgnoreSSLValidation;
		}

		/// <summary>
		/// What the managed service is told about this installation.
		/// </summary>
		public BackupClientBaseInfo GetBackupClientBaseInfo()
		{
			return new BackupClientBaseInfo { ComputerName = Environment.MachineName, Version = GetEngineVersion(), Edition = GetMBSProductType() };
		}

		public BaseConnection GetAccountByID( Guid id )
		{
			return Accounts.FirstOrDefault( a => a.ID == id );
		}

		/// <summary>
		/// Removes the account of the same ID and saves the settings.
		/// </summary>
		public void DeleteAccount( BaseConnection account )
		{
			Accounts.RemoveAll( a => a.ID == account.ID );
			Save( true );
		}

		public void ChangeMSSQLLocalFolder( string folder )
		{
			MSSQLLocalFolder = Path.GetFullPath( folder );
		}

		/// <summary>
		/// Connects the stored network share the path lies on, if there is one.
		/// </summary>
		public void FindShareAndConnect( string path )
		{
			if ( string.IsNullOrEmpty( path ) )
				return;
			var share = NetworkShares.FirstOrDefault( s => !string.IsNullOrEmpty( s.Share ) && path.StartsWith( s.Share, StringComparison.OrdinalIgnoreCase ) );
			if ( share == null || connectedShares.Contains( share ) )
				return;
			NetworkShareHelper.Connect( share );
			connectedShares.Add( share );
		}

		/// <summary>
		/// Disconnects the shares FindShareAndConnect connected.
		/// </summary>
		public void DisconnectAllShares()
		{
			foreach ( var share in connectedShares )
				NetworkShareHelper.Disconnect( share );
			connectedShares.Clear();
		}

		/// <summary>
		/// Replaces the stored account of the same ID, or adds the account. The list is left as it
		/// is when it holds this very account, so callers may pass the accounts they enumerate.
		/// </summary>
		public void UpdateAccounts( BaseConnection account, bool notify )
		{
			var index = Accounts.FindIndex( a => a.ID == account.ID );
			if ( index < 0 )
				Accounts.Add( account );
			else if ( !ReferenceEquals( Accounts[ index ], account ) )
				Accounts[ index ] = account;
		}
	}
}
