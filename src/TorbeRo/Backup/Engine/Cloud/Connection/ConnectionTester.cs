using System;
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

		public ConnectionTester( BaseConnection connection, ICancelable cancel )
		{
			this.connection = connection;
			this.cancel = cancel;
		}

		/// <summary>
		/// True when connection tests cannot run now, so none is started.
		/// </summary>
		public static bool a()
		{
			throw new NotImplementedException();
		}

		public void SetJobFactory( RestoreJobFactory factory )
		{
			jobFactory = factory;
		}

		/// <summary>
		/// Runs the test; progress (may be null) gets its messages, filters (may be null) select
		/// what is listed, detailed adds the storage's usage to the result.
		/// </summary>
		public void Run( EventHandler<EventArgs<string>> progress, string[] filters, bool detailed )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The result text of the last Run.
		/// </summary>
		public string GetResult()
		{
			throw new NotImplementedException();
		}

		public static JobRunner CreateVmRestoreJob( BaseConnection connection )
		{
			throw new NotImplementedException();
		}

		public static JobRunner CreateEc2RestoreJob( BaseConnection connection )
		{
			throw new NotImplementedException();
		}

		public static JobRunner CreateDefaultJob( BaseConnection connection )
		{
			throw new NotImplementedException();
		}
	}
}
