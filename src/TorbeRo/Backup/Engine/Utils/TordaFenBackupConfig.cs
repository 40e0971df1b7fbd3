using System.IO;
using System.Xml.Serialization;

namespace TorbeRo.Backup.Engine.Utils
{
	/// <summary>
	/// An installation's configuration: an XML file that names the edition to use by default. The
	/// installed one lies in the program's folder; a provider's file can be loaded in its place.
	/// </summary>
	public class TordaFenBackupConfig
	{
		public const string ConfigFileName = "TordaFenBackupConfig.xml";

		private static TordaFenBackupConfig current;
		private static bool loaded;

		/// <summary>
		/// The code of the edition the configuration names.
		/// </summary>
		[XmlElement( "Edition" )]
		public string DefaultEdition { get; set; }

		private static TordaFenBackupConfig Current
		{
			get
			{
				if ( !loaded )
					LoadConfig( null );
				return current;
			}
		}

		/// <summary>
		/// The code of the edition the configuration names, or null.
		/// </summary>
		public static string Edition { get { return Current == null ? null : Current.DefaultEdition; } }

		public static bool DefaultEditionIsDefined { get { return !string.IsNullOrEmpty( Edition ); } }

		/// <summary>
		/// Reads the given configuration file, or the installed one when the file is null.
		/// </summary>
		public static void LoadConfig( string file )
		{
			loaded = true;
			current = null;
			var path = file ?? Path.Combine( EngineSettings.TordaFenFolder, ConfigFileName );
			if ( file == null && !File.Exists( path ) )
				return;
			using ( var stream = File.OpenRead( path ) )
				current = (TordaFenBackupConfig)new XmlSerializer( typeof( TordaFenBackupConfig ) ).Deserialize( stream );
		}
	}
}
