using System.IO;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Finds the program's other executables.
	/// </summary>
	public static class FileDialogHelper
	{
		/// <summary>
		/// The executable of the desktop program (true) or of the service (false) in the program's
		/// folder, or null when it is not installed.
		/// </summary>
		public static string GetPath( bool application )
		{
			var name = ( application ? EngineSettings.ApplicationName : EngineSettings.ServiceName ) + ".exe";
			var path = Path.Combine( EngineSettings.TordaFenFolder, name );
			return File.Exists( path ) ? path : null;
		}
	}
}
