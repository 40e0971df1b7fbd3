using System;
using TorbeRo.Backup.Engine.PlanHistory;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// The kind of stored object that holds a file version.
	/// </summary>
	public enum ItemType
	{
		File,
		SmallFilesContainer,
		IndexFilesContainer
	}

	/// <summary>
	/// Where a file version recorded in history lives in an account's storage.
	/// </summary>
	public class CloudFileContext
	{
		/// <summary>
		/// The version, the password its name is encrypted with, and the version it builds on (null
		/// unless differential).
		/// </summary>
		public CloudFileContext( FileVersion version, string password, FileVersion parent )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Sets the storage prefix of the account's backups.
		/// </summary>
		public void b( string backupRoot )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The object name of the version, as logged.
		/// </summary>
		public string a()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The kind of object that holds the version.
		/// </summary>
		public ItemType D()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The revision of an index container.
		/// </summary>
		public int e()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Sets the version's full history path, storage prefix included.
		/// </summary>
		public void A( string historyFullPath )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Marks the version for copying to its new path.
		/// </summary>
		public void C( bool value )
		{
			throw new NotImplementedException();
		}
	}
}
