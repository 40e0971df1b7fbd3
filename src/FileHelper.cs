using System.IO;

public static class FileHelper
{
	public static bool Exists( string path ) { return File.Exists( path ) || Directory.Exists( path ); }

	/// <summary>
	/// The whole text of the file, read even while another program writes to it.
	/// </summary>
	public static string ReadText( string path )
	{
		using ( var reader = new StreamReader( new FileStream( path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) ) )
		{
			return reader.ReadToEnd();
		}
	}

	/// <summary>
	/// Opens the file.
	/// </summary>
	public static FileHandle Open( string path, FileMode mode, FileAccess access ) { return new FileHandle( path, mode, access ); }

	/// <summary>
	/// Copies the file; an existing target is replaced only when overwrite is set.
	/// </summary>
	public static void Copy( string source, string target, bool overwrite ) { File.Copy( source, target, overwrite ); }

	/// <summary>
	/// Deletes the file.
	/// </summary>
	public static void Delete( string path ) { File.Delete( path ); }
}
