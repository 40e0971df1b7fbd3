using TorbeRo.Base;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// An account that stores backups in a folder: a local one or one on a network share.
	/// </summary>
	public class FileSystemConnection : BaseConnection
	{
		/// <summary>
		/// The folder the backups go to.
		/// </summary>
		public string Path { get; set; }

		public override CloudType Type { get { return CloudType.FileSystem; } }

		public override string Delimeter { get { return System.IO.Path.DirectorySeparatorChar.ToString(); } }

		public override bool IsSupportSSL { get { return false; } }

		public override IAccountStorage OpenStorage()
		{
			return new FolderStorage( Path );
		}

		/// <summary>
		/// Whether the folder exists and a probe written to it reads back; throws with the reason
		/// when the folder is missing.
		/// </summary>
		public override bool IsValid()
		{
			if ( string.IsNullOrEmpty( Path ) || !System.IO.Directory.Exists( Path ) )
				throw new System.IO.DirectoryNotFoundException( string.Format( "The folder '{0}' does not exist.", Path ) );
			return ProbeStorage();
		}
	}
}
