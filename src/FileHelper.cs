using System.IO;

public static class FileHelper
{
	public static bool Exists( string path ) { return File.Exists( path ); }
}
