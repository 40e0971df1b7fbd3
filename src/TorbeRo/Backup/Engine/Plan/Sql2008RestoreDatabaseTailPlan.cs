using System;
using System.Collections.Generic;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// Writes a restore script for a set of plans into one file.
	/// </summary>
	public class Sql2008RestoreDatabaseTailPlan
	{
		private readonly List<BasePlan> plans = new List<BasePlan>();
		private bool closeConnections;

		/// <summary>
		/// The folder the script goes to when no path is given.
		/// </summary>
		public static string c()
		{
			return EngineSettings.DefaultSettingsFolder;
		}

		/// <summary>
		/// The script's file name when no path is given.
		/// </summary>
		public static string C()
		{
			return "RestoreDatabaseTail.sql";
		}

		/// <summary>
		/// Sets whether the script closes the open connections of a database before restoring it.
		/// </summary>
		public void A( bool closeConnections )
		{
			this.closeConnections = closeConnections;
		}

		/// <summary>
		/// The plans the script is written for.
		/// </summary>
		public IList<BasePlan> A()
		{
			return plans;
		}

		/// <summary>
		/// Writes the script to the file at path.
		/// </summary>
		public void A( string path )
		{
			throw new NotImplementedException();
		}
	}
}
