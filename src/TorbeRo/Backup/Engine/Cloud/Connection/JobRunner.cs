using System;
using TorbeRo.Backup.Engine.Utils;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// A job on an account's stored files that reports its progress as text.
	/// </summary>
	public abstract class JobRunner
	{
		protected JobRunner( BaseConnection connection, string[] filters )
		{
			Connection = connection;
			Filters = filters;
		}

		protected BaseConnection Connection { get; private set; }

		/// <summary>
		/// Which stored files the job handles (null or empty: all).
		/// </summary>
		protected string[] Filters { get; private set; }

		protected event EventHandler<EventArgs<string>> Progress;

		/// <summary>
		/// Adds a handler of the job's progress messages.
		/// </summary>
		public void A( EventHandler<EventArgs<string>> handler )
		{
			Progress += handler;
		}

		/// <summary>
		/// Runs the job to its end.
		/// </summary>
		public abstract void a();
	}

	/// <summary>
	/// Seeds the account: uploads the selected stored files to the cloud under their final names.
	/// </summary>
	public class SeedingJob : JobRunner
	{
		public SeedingJob( BaseConnection connection, string[] filters ) : base( connection, filters )
		{
		}

		public override void a()
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Renames the selected files in the account's cloud storage to the names the engine uses.
	/// </summary>
	public class CloudRenameJob : JobRunner
	{
		public CloudRenameJob( BaseConnection connection, string[] filters ) : base( connection, filters )
		{
		}

		public override void a()
		{
			throw new NotImplementedException();
		}
	}
}
