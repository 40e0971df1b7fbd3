using System.IO;

/// <summary>
/// Joins, splits and checks local file paths.
/// </summary>
public static class PathCombiner
{
	public static readonly char Separator = Path.DirectorySeparatorChar;

	/// <summary>
	/// The characters a file name may not contain.
	/// </summary>
	public static char[] GetInvalidFileNameChars() { return Path.GetInvalidFileNameChars(); }

	/// <summary>
	/// The two paths joined.
	/// </summary>
	public static string Combine( string first, string second ) { return Path.Combine( first, second ); }

	/// <summary>
	/// The paths joined.
	/// </summary>
	public static string Combine( params string[] parts ) { return Path.Combine( parts ); }

	public static string GetExtension( string path ) { return Path.GetExtension( path ); }

	public static string GetDirectory( string path ) { return Path.GetDirectoryName( path ); }

	/// <summary>
	/// The path in double quotes, for a command line; a path already quoted is left as it is.
	/// </summary>
	public static string QuotePath( string path )
	{
		return path.Length > 1 && path[ 0 ] == '"' && path[ path.Length - 1 ] == '"' ? path : "\"" + path + "\"";
	}

	/// <summary>
	/// Whether the text is a path this system accepts.
	/// </summary>
	public static bool IsValidPath( string path )
	{
		if ( string.IsNullOrWhiteSpace( path ) || path.IndexOfAny( Path.GetInvalidPathChars() ) >= 0 )
		{
			return false;
		}
		try
		{
			Path.GetFullPath( path );
			return true;
		}
		catch ( System.Exception )
		{
			return false;
		}
	}
}
