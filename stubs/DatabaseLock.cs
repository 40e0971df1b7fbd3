// Stands in for Windows service control: stopping, starting and querying the engine's services,
// which the program does around work on their database and on a restart. It keeps each service's
// state in the data folder's Services.txt; a service it has not stopped counts as running.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorbeRo.Backup.Engine;

/// <summary>
/// Stops and starts the engine's services. The flag of the calls plays no part here.
/// </summary>
public static class DatabaseLock
{
	private static string StateFile { get { return Path.Combine( EngineSettings.DefaultSettingsFolder, "Services.txt" ); } }

	/// <summary>
	/// Stops the service (the engine's own when serviceName is null) before its database is moved;
	/// <see cref="StartService"/> starts it again.
	/// </summary>
	public static void StopService( bool flag, string serviceName )
	{
		SetRunning( serviceName ?? EngineSettings.ServiceName, false );
	}

	/// <summary>
	/// Starts the service that <see cref="StopService"/> stopped.
	/// </summary>
	public static void StartService( bool flag, string serviceName )
	{
		SetRunning( serviceName ?? EngineSettings.ServiceName, true );
	}

	/// <summary>
	/// Stops the service (the engine's own when serviceName is null) as the first step of a restart.
	/// </summary>
	public static void StopServiceForRestart( bool flag, string serviceName )
	{
		SetRunning( serviceName ?? EngineSettings.ServiceName, false );
	}

	/// <summary>
	/// Starts the named services (on this machine whatever machineName says).
	/// </summary>
	public static void StartServices( string[] serviceNames, string machineName )
	{
		foreach ( var name in serviceNames )
			SetRunning( name, true );
	}

	public static bool IsServiceRunning( string serviceName )
	{
		string state;
		return !ReadStates().TryGetValue( serviceName, out state ) || state == "Running";
	}

	private static Dictionary<string, string> ReadStates()
	{
		if ( !File.Exists( StateFile ) )
			return new Dictionary<string, string>();
		return File.ReadAllLines( StateFile ).Select( l => l.Split( '=' ) ).Where( p => p.Length == 2 ).ToDictionary( p => p[ 0 ], p => p[ 1 ] );
	}

	private static void SetRunning( string serviceName, bool running )
	{
		var states = ReadStates();
		states[ serviceName ] = running ? "Running" : "Stopped";
		Directory.CreateDirectory( EngineSettings.DefaultSettingsFolder );
		File.WriteAllLines( StateFile, states.Select( s => s.Key + "=" + s.Value ) );
		Log.InfoFormat( "Service {0}: {1}", serviceName, states[ serviceName ] );
	}
}
