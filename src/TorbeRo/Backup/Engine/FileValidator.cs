using System.IO;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Checks on files the user names.
	/// </summary>
	public static class FileValidator
	{
		/// <summary>
		/// True when the path is given and names an existing file.
		/// </summary>
		public static bool Exists( string path )
		{
			return !string.IsNullOrEmpty( path ) && File.Exists( path );
		}
	}
}
