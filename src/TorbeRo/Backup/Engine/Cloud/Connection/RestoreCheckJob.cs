using System.IO;
using System.Linq;
using TorbeRo.Base.StreamImpl;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// The test a restore plan runs on its account: reads the header of each file version stored
	/// under the backup prefix and reports how many can be restored and which are damaged.
	/// </summary>
	public class RestoreCheckJob : JobRunner
	{
		public RestoreCheckJob( BaseConnection connection ) : base( connection, null )
		{
		}

		public override void Run()
		{
			var storage = Connection.OpenStorage();
			int readable = 0;
			foreach ( var key in storage.List( Connection.BackupPrefix ).Where( key => BackupStorage.IsVersionName( key.Substring( key.LastIndexOf( '/' ) + 1 ) ) ) )
			{
				using ( Stream stored = storage.OpenRead( key ) )
				{
					if ( StoredVersionHeader.Read( stored ) == null )
						Report( "Damaged: {0}", key );
					else
						readable++;
				}
			}
			Report( "{0} stored file versions can be restored.", readable );
		}
	}
}
