using System;

namespace TorbeRo.Base
{
	/// <summary>
	/// Makes the process ready before anything else runs.
	/// </summary>
	public static class AppInitializer
	{
		/// <summary>
		/// Has an exception that ends the process, from any thread (plans run on their own), logged,
		/// and registers the disk formats and file systems of DiscUtils.
		/// </summary>
		public static void Initialize()
		{
			TorbeRo.Backup.DiskImage.DiscUtilsSetup.Register();
			AppDomain.CurrentDomain.UnhandledException += ( sender, e ) =>
				TordaFenLogger.Write( LoggingLevel.Error, "FATAL", Convert.ToString( e.ExceptionObject ) );
		}
	}
}
