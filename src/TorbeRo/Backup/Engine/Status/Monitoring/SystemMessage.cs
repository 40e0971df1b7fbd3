using System;
using System.IO;

namespace TorbeRo.Backup.Engine.Status.Monitoring
{
	/// <summary>
	/// An engine event, or a sink for the events of one kind. A sink, registered with
	/// PlanManager.Add, appends the text of every event of its kind that PlanManager.SendMessage
	/// passes on to a log file in the engine's log folder.
	/// </summary>
	public class SystemMessage
	{
		/// <param name="text">The event's text; for a sink, the name of its log file.</param>
		/// <param name="broadcast">True for an event, false for a sink.</param>
		public SystemMessage( string text, CallBackEventTypes eventType, bool broadcast )
		{
			Text = text;
			EventType = eventType;
		}

		public string Text { get; private set; }

		public CallBackEventTypes EventType { get; private set; }

		/// <summary>
		/// Appends one timestamped line to the sink's log file.
		/// </summary>
		public void Write( string line )
		{
			string folder = EngineSettings.Instance.LogFolder;
			Directory.CreateDirectory( folder );
			File.AppendAllText( Path.Combine( folder, Text ), DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" ) + " " + line + Environment.NewLine );
		}
	}

	public enum CallBackEventTypes
	{
		/// <summary>
		/// Plans were changed outside this process: they are read again.
		/// </summary>
		PlanChanged,
		/// <summary>
		/// Progress and results of runs, in readable form.
		/// </summary>
		PrettyLog,
		/// <summary>
		/// A short trace of the HTTP requests made.
		/// </summary>
		HttpMiniLog
	}

	/// <summary>
	/// Names of the command line's monitoring.
	/// </summary>
	public static class CommandMonitoring
	{
		/// <summary>
		/// The end of the name of the command line's monitoring log file.
		/// </summary>
		public const string PostfixMonitoringLog = ".monitoring.log";
	}
}
