using System;
using TorbeRo.Backup.Engine.Cloud.Connection;

/// <summary>
/// A connection to an account's storage, for browsing, deleting and copying what it holds.
/// </summary>
public class BackupSession
{
	public BackupSession( BaseConnection connection, bool readOnly, bool useCache )
	{
		throw new NotImplementedException();
	}
}
