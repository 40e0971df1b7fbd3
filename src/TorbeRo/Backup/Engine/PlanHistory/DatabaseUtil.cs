using System;
using System.Collections.Generic;
using TorbeRo.Backup.Engine.Cloud.Connection;

namespace TorbeRo.Backup.Engine.PlanHistory
{
	/// <summary>
	/// Reads and maintains a local history database.
	/// </summary>
	public class DatabaseUtil
	{
		/// <summary>
		/// The history id of the account's destination.
		/// </summary>
		public int a( BaseConnection connection )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// How many file versions history holds for the destination.
		/// </summary>
		public long G( int destinationId )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Every file version history holds for the destination.
		/// </summary>
		public IEnumerable<FileVersion> f( int destinationId )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The file version with the given <see cref="FileVersion.DBId"/>.
		/// </summary>
		public FileVersion g( long id )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Compacts the database file, reporting progress through the handler.
		/// </summary>
		public void ShrinkDatabase( EventHandler<DatabaseEventArgs> progress )
		{
			throw new NotImplementedException();
		}
	}
}
