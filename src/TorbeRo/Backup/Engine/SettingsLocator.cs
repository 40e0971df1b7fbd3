using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Finds the files the engine keeps its settings, plans and licence data in.
	/// </summary>
	public class SettingsLocator
	{
		/// <summary>
		/// The settings file in use and every XML file of the data folder.
		/// </summary>
		public List<SettingsFile> GetSettingsFiles()
		{
			var paths = new List<string> { EngineSettings.FileName };
			if ( Directory.Exists( EngineSettings.DefaultSettingsFolder ) )
				paths.AddRange( Directory.GetFiles( EngineSettings.DefaultSettingsFolder, "*.xml", SearchOption.AllDirectories ) );
			return paths.Where( File.Exists ).Distinct().Select( p => new SettingsFile( p ) ).ToList();
		}

		/// <summary>
		/// One settings file.
		/// </summary>
		public class SettingsFile
		{
			private readonly string path;

			public SettingsFile( string path )
			{
				this.path = path;
			}

			public string GetPath()
			{
				return path;
			}
		}
	}
}
