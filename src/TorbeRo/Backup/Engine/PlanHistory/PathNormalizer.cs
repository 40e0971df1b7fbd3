using System.IO;

namespace TorbeRo.Backup.Engine.PlanHistory
{
	public static class PathNormalizer
	{
		/// <summary>
		/// The full path, without a trailing separator.
		/// </summary>
		public static string Normalize( string path )
		{
			var full = Path.GetFullPath( path );
			var root = Path.GetPathRoot( full );
			return full.Length > root.Length ? full.TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) : full;
		}
	}
}
