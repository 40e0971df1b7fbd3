// Stand-in for the cloud object storage of every account type but FileSystem: each bucket (or
// container) is a folder under a root folder on this machine, which the engine setting
// CloudStorageRoot points at.
using System.IO;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	public static class CloudStorage
	{
		/// <summary>
		/// The storage of the account's bucket.
		/// </summary>
		public static IAccountStorage Open( BaseConnection account )
		{
			var root = EngineSettings.Instance.CloudStorageRoot;
			if ( string.IsNullOrEmpty( root ) )
				root = Path.Combine( EngineSettings.DefaultSettingsFolder, "CloudStorage" );
			return new FolderStorage( Path.Combine( root, account.Bucket ?? string.Empty ) );
		}
	}
}
