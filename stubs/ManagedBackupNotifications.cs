// Stand-in for the managed-backup web service's notifications and its client factory: outside
// systems this program talks to.
namespace TorbeRo.Backup.Engine.WebService.MBS
{
	/// <summary>
	/// What the managed service is told about this installation.
	/// </summary>
	public class BackupClientBaseInfo
	{
		public string ComputerName { get; set; }

		public string Version { get; set; }

		public string Edition { get; set; }
	}

	/// <summary>
	/// The managed service's notifications about this installation.
	/// </summary>
	public static class BackupNotification2Proxy
	{
		/// <summary>
		/// Tells the service (ManagedServiceState) that the program is being removed from a machine.
		/// </summary>
		public static void OnBackupClientUninstall( BackupClientBaseInfo info, string comment )
		{
			ManagedServiceState.Notify( string.Format( "uninstall: {0}, version {1}, edition {2}, {3}", info.ComputerName, info.Version, info.Edition, comment ) );
		}
	}

	/// <summary>
	/// Makes the clients of the managed service.
	/// </summary>
	public static class WebServiceFactory
	{
		/// <summary>
		/// Drops the clients made so far, so that the next ones use the stored endpoint. The
		/// stand-in makes no clients, so there is nothing to drop.
		/// </summary>
		public static void Reset()
		{
		}
	}
}
