// Stands in for Windows service control: stopping, starting and querying the engine's services,
// which the program does around work on their database and on a restart.
using System;

/// <summary>
/// Stops and starts the engine's services.
/// </summary>
public static class DatabaseLock
{
	/// <summary>
	/// Stops the service (the engine's own when serviceName is null) before its database is moved;
	/// <see cref="a"/> starts it again.
	/// </summary>
	public static void B( bool flag, string serviceName )
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Starts the service that <see cref="B"/> stopped.
	/// </summary>
	public static void a( bool flag, string serviceName )
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Stops the service (the engine's own when serviceName is null) as the first step of a restart.
	/// </summary>
	public static void b( bool flag, string serviceName )
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Starts the named services.
	/// </summary>
	public static void A( string[] serviceNames, string machineName )
	{
		throw new NotImplementedException();
	}

	public static bool IsServiceRunning( string serviceName )
	{
		throw new NotImplementedException();
	}
}
