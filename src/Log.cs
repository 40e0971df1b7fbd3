using System;
using TorbeRo.Base;

/// <summary>
/// The program's log, written through TordaFenLogger.
/// </summary>
public static class Log
{
	/// <summary>
	/// Convert.ToString turns a null message into an empty string, not "null".
	/// </summary>
	public static void Error( object message ) { TordaFenLogger.Write( LoggingLevel.Error, "ERROR", Convert.ToString( message ) ); }

	/// <summary>
	/// The exception is added through its ToString, so the type, text and stack trace follow the
	/// message after one space.
	/// </summary>
	public static void Error( object message, Exception ex ) { Error( message + " " + ex ); }

	/// <summary>
	/// string.Format throws FormatException when the format names more arguments than are given.
	/// </summary>
	public static void ErrorFormat( string format, params object[] args ) { Error( string.Format( format, args ) ); }

	public static void Warn( object message ) { TordaFenLogger.Write( LoggingLevel.Warning, "WARN", Convert.ToString( message ) ); }

	public static void Warn( object message, Exception ex ) { Warn( message + " " + ex ); }

	public static void WarnFormat( string format, params object[] args ) { Warn( string.Format( format, args ) ); }

	public static void Info( object message ) { TordaFenLogger.Write( LoggingLevel.Info, "INFO", Convert.ToString( message ) ); }

	public static void InfoFormat( string format, params object[] args ) { Info( string.Format( format, args ) ); }

	/// <summary>
	/// A notice is written at every level but NoLog.
	/// </summary>
	public static void NoticeFormat( string format, params object[] args ) { TordaFenLogger.Write( LoggingLevel.Error, "NOTICE", string.Format( format, args ) ); }
}
