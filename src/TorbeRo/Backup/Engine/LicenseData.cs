using System.IO;
using System.Xml.Serialization;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// The local licence state, kept as an XML file in the engine's data folder: the chosen edition
	/// and what activation stored.
	/// </summary>
	public class LicenseData
	{
		public const string LicenseFileName = "licensedata.xml";

		private static LicenseData instance;
		private static string loadedFrom;

		private static string FilePath { get { return Path.Combine( EngineSettings.DefaultSettingsFolder, LicenseFileName ); } }

		/// <summary>
		/// The data of the current data folder, read again when the folder changes.
		/// </summary>
		public static LicenseData Instance
		{
			get
			{
				if ( instance == null || loadedFrom != FilePath )
				{
					loadedFrom = FilePath;
					instance = File.Exists( FilePath ) ? Read( FilePath ) : new LicenseData();
				}
				return instance;
			}
		}

		private static LicenseData Read( string file )
		{
			using ( var stream = File.OpenRead( file ) )
				return (LicenseData)new XmlSerializer( typeof( LicenseData ) ).Deserialize( stream );
		}

		/// <summary>
		/// The code of the edition in use; empty means the default edition.
		/// </summary>
		public string DefaultProductID { get; set; }

		public string UserEmail { get; set; }

		public string ActivateKey { get; set; }

		public string TrialActivationCode { get; set; }

		public bool CommonUserMode { get; set; }

		public void Save()
		{
			Directory.CreateDirectory( Path.GetDirectoryName( FilePath ) );
			using ( var stream = File.Create( FilePath ) )
				new XmlSerializer( typeof( LicenseData ) ).Serialize( stream, this );
		}
	}
}
