using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Base.StreamImpl;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// The storage service behind an account, as the engine reaches its files.
	/// </summary>
	public interface IStorageServer
	{
		/// <summary>
		/// The server's switchable storage features.
		/// </summary>
		StorageFeatures GetFeatures();

		/// <summary>
		/// The stored file at the given storage path.
		/// </summary>
		FileSource GetFile( string path, bool create );
	}

	/// <summary>
	/// Storage features a server can use or leave off.
	/// </summary>
	public class StorageFeatures
	{
		/// <summary>
		/// Whether small files are packed into container files.
		/// </summary>
		public bool SupportsCbFileContainers { get; set; }
	}

	/// <summary>
	/// A file version's place in the storage.
	/// </summary>
	public class CloudPath
	{
		private readonly string path;

		public CloudPath( string path )
		{
			this.path = path;
		}

		/// <summary>
		/// The full storage path.
		/// </summary>
		public string GetPath()
		{
			return path;
		}
	}
}
