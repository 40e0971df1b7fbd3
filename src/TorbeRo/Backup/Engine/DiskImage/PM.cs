using System;
using System.IO;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.PlanHistory;

namespace TorbeRo.Backup.Engine.DiskImage
{
	/// <summary>
	/// Reads the stored data of disk-image versions straight from an account.
	/// </summary>
	public static class PM
	{
		/// <summary>
		/// Opens the stored data of a version in the account; progress goes to the listener when
		/// one is given.
		/// </summary>
		public static Stream A(IBackupVersion version, BaseConnection account, abD progress, bool decode)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Receives the progress of a PM.A download.
	/// </summary>
	public abstract class abD
	{
	}
}
