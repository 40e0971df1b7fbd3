using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Utils;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// Tests an account: reaches its storage, lists what the filters select and reports the result.
	/// </summary>
	public class ConnectionTester
	{
		/// <summary>
		/// Makes the job that a restore plan's test runs on the account.
		/// </summary>
		public delegate JobRunner RestoreJobFactory( BaseConnection connection );

		private readonly BaseConnection connection;
		private readonly ICancelable cancel;
		private RestoreJobFactory jobFactory;
		private string result;

		public ConnectionTester( BaseConnection connection, ICancelable cancel )
		{
			this.connection = connection;
			this.cancel = cancel;
		}

		/// <summary>
		/// True when connection tests cannot run now, so none is started: another running process
		/// holds the data folder's test lock.
		/// </summary>
		public static bool IsTestRunningElsewhere()
		{
			int pid;
			if ( !File.Exists( LockFile ) || !int.TryParse( File.ReadAllText( LockFile ), out pid ) )
				return false;
			try
			{
				return pid != Process.GetCurrentProcess().Id && !Process.GetProcessById( pid ).HasExited;
			}
			catch ( ArgumentException )
			{
				return false;
			}
		}

		private static string LockFile { get { return Path.Combine( EngineSettings.DefaultSettingsFolder, "connectiontest.lock" ); } }

		public void SetJobFactory( RestoreJobFactory factory )
		{
			jobFactory = factory;
		}

		/// <summary>
		/// Runs the test; progress (may be null) gets its messages, filters (may be null) select
		/// what is listed under the backup prefix, detailed adds the storage's usage to the result.
		/// </summary>
		public void Run( EventHandler<EventArgs<string>> progress, string[] filters, bool detailed )
		{
			Report( progress, string.Format( "Testing the connection to {0}", connection.DisplayName ) );
			Directory.CreateDirectory( EngineSettings.DefaultSettingsFolder );
			File.WriteAllText( LockFile, Process.GetCurrentProcess().Id.ToString() );
			try
			{
				if ( !connection.IsValid() )
				{
					result = "The storage did not read back what was written to it.";
					return;
				}
				var storage = connection.OpenStorage();
				var prefix = connection.BackupPrefix;
				var keys = storage.List( prefix ).Where( k => JobRunner.Selects( filters, k.Substring( prefix.Length ) ) ).ToList();
				foreach ( var key in keys )
				{
					if ( cancel != null && cancel.IsCanceled )
						break;
					Report( progress, key );
				}
				result = string.Format( "Connected; {0} stored files selected", keys.Count );
				if ( detailed )
					result += string.Format( ", {0} bytes used in all", connection.GetUsedSpace() );
				if ( jobFactory != null )
				{
					var job = jobFactory( connection );
					if ( progress != null )
						job.AddProgressHandler( progress );
					job.Run();
				}
			}
			catch ( Exception ex )
			{
				result = "Connection failed: " + ex.Message;
			}
			finally
			{
				File.Delete( LockFile );
			}
		}

		private void Report( EventHandler<EventArgs<string>> progress, string text )
		{
			if ( progress != null )
				progress( this, new EventArgs<string>( text ) );
		}

		/// <summary>
		/// The result text of the last Run.
		/// </summary>
		public string GetResult()
		{
			return result;
		}

		/// <summary>
		/// The check of an account that machines are restored to a cloud from: the cloud's compute
		/// API must take the account, and its backups must be readable.
		/// </summary>
		public static JobRunner CreateVmRestoreJob( BaseConnection connection )
		{
			CloudVmApi.Check( connection, null );
			return new RestoreCheckJob( connection );
		}

		public static JobRunner CreateEc2RestoreJob( BaseConnection connection )
		{
			return CreateVmRestoreJob( connection );
		}

		public static JobRunner CreateDefaultJob( BaseConnection connection )
		{
			return new RestoreCheckJob( connection );
		}
	}
}
