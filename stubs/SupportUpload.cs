// Stands in for support's upload service, which receives the logs a user sends: it stores each
// upload as a file in a folder on this machine, the engine setting SupportUploadFolder (default:
// the data folder's SupportUploads folder).
using System;
using System.IO;
using System.Linq;
using TorbeRo.Backup.Engine;

/// <summary>
/// Support's upload service.
/// </summary>
public static class SupportUpload
{
	public static string Folder
	{
		get
		{
			var folder = EngineSettings.Instance.SupportUploadFolder;
			return string.IsNullOrEmpty( folder ) ? Path.Combine( EngineSettings.DefaultSettingsFolder, "SupportUploads" ) : folder;
		}
	}

	/// <summary>
	/// Stores the file under a name made of the case, the machine and the time; returns that name.
	/// </summary>
	public static string Upload( string file, string ticket )
	{
		var name = ( string.IsNullOrEmpty( ticket ) ? "nocase" : ticket ) + "_" + Environment.MachineName + "_" + DateTime.Now.ToString( "yyyyMMdd-HHmmss-fff" ) + Path.GetExtension( file );
		name = new string( name.Select( c => Path.GetInvalidFileNameChars().Contains( c ) ? '_' : c ).ToArray() );
		Directory.CreateDirectory( Folder );
		File.Copy( file, Path.Combine( Folder, name ) );
		return name;
	}
}
