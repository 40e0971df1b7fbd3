using System.Collections.Generic;
using System.Xml;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// Writes a set of plans into one file: a Plans element holding each plan as PlanManager
	/// stores it.
	/// </summary>
	public class Sql2008RestoreDatabaseTailPlan
	{
		private readonly List<BasePlan> plans = new List<BasePlan>();
		private bool closeConnections;

		/// <summary>
		/// The folder the file goes to when no path is given.
		/// </summary>
		public static string GetDefaultFolder()
		{
			return EngineSettings.DefaultSettingsFolder;
		}

		/// <summary>
		/// The file's name when no path is given.
		/// </summary>
		public static string GetDefaultFileName()
		{
			return "Plans.xml";
		}

		/// <summary>
		/// Sets the flag the file keeps as its closeConnections attribute: whether open database
		/// connections are closed before the file's database plans restore.
		/// </summary>
		public void SetCloseConnections( bool closeConnections )
		{
			this.closeConnections = closeConnections;
		}

		/// <summary>
		/// The plans the file is written for.
		/// </summary>
		public IList<BasePlan> GetPlans()
		{
			return plans;
		}

		/// <summary>
		/// Writes the file at path, replacing any file there.
		/// </summary>
		public void Save( string path )
		{
			using ( XmlWriter writer = XmlWriter.Create( path, new XmlWriterSettings { Indent = true } ) )
			{
				writer.WriteStartElement( "Plans" );
				writer.WriteAttributeString( "closeConnections", XmlConvert.ToString( closeConnections ) );
				foreach ( BasePlan plan in plans )
					PlanManager.Serializer.Serialize( writer, plan );
				writer.WriteEndElement();
			}
		}
	}
}
