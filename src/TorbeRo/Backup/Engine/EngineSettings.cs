using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using TorbeRo.Backup.Engine.Cloud.Connection;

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

		private static EngineSettings instance;
		private static string settingsFile;
		private static string dataFolder;

		public EngineSettings()
		{
			Accounts = new List<BaseConnection>();
			Proxer = new ProxySettings();
		}

		public static string ProductName { get { return "TorbeRo Backup"; } }

		public static string ApplicationName { get { return "TorbeRo.Backup"; } }

		/// <summary>
		/// The engine's data folder: settings, plans, licence data, history and logs live here.
		/// </summary>
		public static string DefaultSettingsFolder
		{
			get { return dataFolder ?? Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), ApplicationName ); }
			set { dataFolder = value; }
		}

		public static string FileName { get { return settingsFile ?? Path.Combine( DefaultSettingsFolder, SettingsFileName ); } }

		public static EngineSettings Instance
		{
			get { return instance ?? ( instance = Load( FileName ) ); }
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
			if ( !File.Exists( file ) )
				return new EngineSettings();
			using ( var stream = File.OpenRead( file ) )
				return (EngineSettings)new XmlSerializer( typeof( EngineSettings ) ).Deserialize( stream );
		}

		public static void Save( bool notify )
		{
			Directory.CreateDirectory( Path.GetDirectoryName( FileName ) );
			using ( var stream = File.Create( FileName ) )
				new XmlSerializer( typeof( EngineSettings ) ).Serialize( stream, Instance );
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

		public string MBSUserDisplayName { get; set; }

		[XmlIgnore]
		public bool IsMBSConnectionDefined { get { return !string.IsNullOrEmpty( MBSUser ); } }

		/// <summary>
		/// A random value encrypted with the master password, or empty when none is set.
		/// </summary>
		public string MasterPassword { get; set; }

		public bool UseMasterPasswordForCLI { get; set; }

		public bool IsMasterPasswordValid( string password )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Replaces the stored account of the same ID, or adds the account.
		/// </summary>
		public void UpdateAccounts( BaseConnection account, bool notify )
		{
			var index = Accounts.FindIndex( a => a.ID == account.ID );
			if ( index >= 0 )
				Accounts[ index ] = account;
			else
				Accounts.Add( account );
		}
	}
}
