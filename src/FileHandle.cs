using System.IO;

/// <summary>
/// A file opened for reading or writing.
/// </summary>
public class FileHandle : FileStream
{
	public FileHandle( string path, FileMode mode ) : base( path, mode )
	{
	}

	public FileHandle( string path, FileMode mode, FileAccess access ) : base( path, mode, access )
	{
	}
}
