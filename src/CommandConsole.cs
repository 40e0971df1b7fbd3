using System;
using System.Text;

/// <summary>
/// The console as a command writes to it; nothing is written while it is silent.
/// </summary>
public static class ConsoleOutput
{
	private static bool silent;

	public static bool IsSilent() { return silent; }

	public static void SetSilent( bool isSilent ) { silent = isSilent; }

	/// <summary>
	/// Sets the console's output encoding by its name or code page.
	/// </summary>
	public static void SetEncoding( string encoding )
	{
		int codePage;
		Console.OutputEncoding = int.TryParse( encoding, out codePage ) ? Encoding.GetEncoding( codePage ) : Encoding.GetEncoding( encoding );
	}

	public static void WriteLine( string text )
	{
		if ( !silent )
			Console.WriteLine( text );
	}

	public static void Write( string text )
	{
		if ( !silent )
			Console.Write( text );
	}
}

/// <summary>
/// A command's plain messages and the console cursor.
/// </summary>
public static class CommandConsole
{
	public static void WriteMessage( string message )
	{
		ConsoleOutput.WriteLine( message );
	}

	/// <summary>
	/// With toLog set the message goes to the log file as well.
	/// </summary>
	public static void WriteMessage( bool toLog, string message )
	{
		if ( toLog )
			Log.Info( message );
		WriteMessage( message );
	}

	public static void WriteText( string text )
	{
		ConsoleOutput.Write( text );
	}

	public static int CursorTop() { return Console.CursorTop; }

	public static int CursorLeft() { return Console.CursorLeft; }

	public static void SetCursorPosition( int left, int top ) { Console.SetCursorPosition( left, top ); }

	public static void ResetColor() { Console.ResetColor(); }
}
