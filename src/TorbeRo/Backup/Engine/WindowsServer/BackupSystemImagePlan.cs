using TorbeRo.Backup.Engine.Plan;

namespace TorbeRo.Backup.Engine.WindowsServer
{
	/// <summary>
	/// A plan that makes a Windows system image backup.
	/// </summary>
	public class BackupSystemImagePlan : BaseBackupPlan
	{
		public SystemImageBackupKinds SystemImageBackupKind { get; set; }

		/// <summary>
		/// The volume or share the image is written to.
		/// </summary>
		public string BackupTarget { get; set; }

		/// <summary>
		/// The folder on the target the image is written to.
		/// </summary>
		public string TargetPath { get; set; }

		/// <summary>
		/// The image files are removed from the target once they are in the storage.
		/// </summary>
		public bool RemoveFilesFromTarget { get; set; }
	}

	public enum SystemImageBackupKinds
	{
		Path,
		NetworkShare
	}
}
