namespace TorbeRo.Base.StreamImpl
{
	/// <summary>
	/// A stored object to read as a stream: its storage path and size.
	/// </summary>
	public class FileSource
	{
		public FileSource( string path )
		{
			Path = path;
		}

		public string Path { get; }

		public long Size { get; private set; }

		/// <summary>
		/// Sets the object's size in bytes.
		/// </summary>
		public void SetSize( long size )
		{
			Size = size;
		}
	}
}
