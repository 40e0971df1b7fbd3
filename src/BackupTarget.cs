using System;
using System.IO;
using TorbeRo.Backup.Engine.Cloud.Connection;

/// <summary>
/// An account's storage as the engine reads and writes it: what sessions browse, delete from and
/// copy to.
/// </summary>
public abstract class BackupTarget
{
	protected BackupTarget( BaseConnection connection )
	{
		Connection = connection;
	}

	/// <summary>
	/// The account whose storage this is.
	/// </summary>
	public BaseConnection Connection { get; }

	/// <summary>
	/// Same as <see cref="Connection"/>.
	/// </summary>
	public BaseConnection GetConnection() { return Connection; }

	/// <summary>
	/// Same as <see cref="Connection"/>.
	/// </summary>
	public BaseConnection GetBucketList() { return Connection; }

	/// <summary>
	/// Same as <see cref="Connection"/>.
	/// </summary>
	public BaseConnection GetSourcePathType() { return Connection; }

	/// <summary>
	/// The stored objects of the account: where copy jobs write, and where stored versions are read.
	/// </summary>
	public BackupStorage B()
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Prepares the storage before a plan copy reads from it.
	/// </summary>
	public void en()
	{
		throw new NotImplementedException();
	}
}

/// <summary>
/// The stored objects of a target's account.
/// </summary>
public class BackupStorage
{
	/// <summary>
	/// Opens the stored data of the file version with the given history id.
	/// </summary>
	public Stream n( long versionId )
	{
		throw new NotImplementedException();
	}
}
