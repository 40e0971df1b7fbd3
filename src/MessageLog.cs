using System;

/// <summary>
/// Errors, warnings and notices of a command run: written to the console (unless the run gives
/// structured output), kept in CommandContext for that output, and logged.
/// </summary>
public static class MessageLog
{
	public static void WriteError( string format, params object[] args )
	{
		var text = Format( format, args );
		CommandContext.ErrorOutput.Errors.Add( text );
		Log.Error( text );
		if ( !CommandContext.IsStructuredOutput )
			ConsoleOutput.WriteLine( text );
	}

	public static void WriteWarning( string format, params object[] args )
	{
		var text = Format( format, args );
		CommandContext.ErrorOutput.Warnings.Add( text );
		Log.Warn( text );
		if ( !CommandContext.IsStructuredOutput )
			ConsoleOutput.WriteLine( text );
	}

	public static void WriteNotice( string format, params object[] args )
	{
		var text = Format( format, args );
		Log.Info( text );
		if ( !CommandContext.IsStructuredOutput )
			ConsoleOutput.WriteLine( text );
	}

	private static string Format( string format, object[] args )
	{
		return args == null || args.Length == 0 ? format : string.Format( format, args );
	}
}
