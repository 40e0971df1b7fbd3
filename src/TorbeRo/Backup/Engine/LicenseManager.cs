using System;
using System.Reflection;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Guards the licence checks of the program.
	/// </summary>
	public static class LicenseManager
	{
		/// <summary>
		/// Refuses to run when another program (a launcher) loaded this one to call it: the program
		/// must be the process's own entry program.
		/// </summary>
		public static void ApplicationLauncherProtection()
		{
			Assembly entry = Assembly.GetEntryAssembly();
			if ( entry != typeof( LicenseManager ).Assembly )
				throw new InvalidOperationException( "The program was started by another program (" + ( entry == null ? "unknown" : entry.GetName().Name ) + "); start it directly." );
		}
	}
}
