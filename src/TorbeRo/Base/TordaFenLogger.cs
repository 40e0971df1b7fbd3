using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorbeRo.Base
{
	/// <summary>
	/// Least to most severe; an event is written when its level is at least the logger's level, so
	/// NoLog writes nothing.
	/// </summary>
	public enum LoggingLevel
	{
		Debug,
		Info,
		Warning,
		Error,
		NoLog
	}

	/// <summary>
	/// The program's log file. Every event is also kept in memory (the latest ones), so that events
	/// from before Start, or below the level, can still be saved on request.
	/// </summary>
	public static class TordaFenLogger
	{
		private const long MaxFileSize = 10 * 1024 * 1024;
		private const int MaxKeptEvents = 1000;

		private static readonly List<KeyValuePair<LoggingLevel, string>> kept = new List<KeyValuePair<LoggingLevel, string>>();
		private static readonly HashSet<string> written = new HashSet<string>();
		private static int maxSizeRollBackups = -1;
		private static bool started;

		static TordaFenLogger()
		{
			LoggingLevel = LoggingLevel.Info;
		}

		public static string LogFileName { get; set; }

		public static LoggingLevel LoggingLevel { get; set; }

		/// <summary>
		/// How many rolled-over files are kept; -1 keeps them all.
		/// </summary>
		public static void SetMaxSizeRollBackups( int count )
		{
			maxSizeRollBackups = count;
		}

		/// <summary>
		/// Opens the log file, first rolling it over to .1, .2, ... when it has grown past its size.
		/// </summary>
		public static void Start( int rollBackups )
		{
			SetMaxSizeRollBackups( rollBackups );
			var directory = Path.GetDirectoryName( Path.GetFullPath( LogFileName ) );
			Directory.CreateDirectory( directory );
			if ( File.Exists( LogFileName ) && new FileInfo( LogFileName ).Length > MaxFileSize )
				RollOver();
			started = true;
		}

		public static void Stop()
		{
			started = false;
		}

		private static void RollOver()
		{
			int last = 1;
			while ( File.Exists( LogFileName + "." + last ) )
				last++;
			for ( int i = last; i >= 1; i-- )
			{
				var source = i == 1 ? LogFileName : LogFileName + "." + ( i - 1 );
				var target = LogFileName + "." + i;
				if ( maxSizeRollBackups >= 0 && i > maxSizeRollBackups )
					File.Delete( source );
				else
					File.Move( source, target );
			}
		}

		public static void Write( LoggingLevel level, string label, string text )
		{
			var line = string.Format( "{0:yyyy-MM-dd HH:mm:ss,fff} {1,-7} {2}", DateTime.Now, label, text );
			lock ( kept )
			{
				kept.Add( new KeyValuePair<LoggingLevel, string>( level, line ) );
				if ( kept.Count > MaxKeptEvents )
					kept.RemoveAt( 0 );
				if ( started && level >= LoggingLevel && LoggingLevel != LoggingLevel.NoLog )
					Append( line );
			}
		}

		/// <summary>
		/// Writes the kept events of at least the given level that are not in the file yet.
		/// </summary>
		public static void SaveInMemoryEvents( LoggingLevel level )
		{
			lock ( kept )
			{
				foreach ( var e in kept.Where( e => e.Key >= level && !written.Contains( e.Value ) ).ToList() )
					Append( e.Value );
			}
		}

		/// <summary>
		/// Appends to the log file; once its folder is gone (the settings were reset), nothing is written.
		/// </summary>
		private static void Append( string line )
		{
			if ( string.IsNullOrEmpty( LogFileName ) || !Directory.Exists( Path.GetDirectoryName( Path.GetFullPath( LogFileName ) ) ) )
				return;
			File.AppendAllText( LogFileName, line + Environment.NewLine );
			written.Add( line );
		}
	}
}
