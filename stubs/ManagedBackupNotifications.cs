// Stand-in for the managed-backup web service's notifications and its client factory: outside
// systems this program talks to.
using System;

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
		public static void OnBackupClientUninstall( BackupClientBaseInfo info, string comment )
		{
			throw new NotImplementedException();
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
