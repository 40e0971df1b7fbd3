using TorbeRo.Base.CommandLine;

/// <summary>
/// What a command run collects for its structured (XML or JSON) output: the mode, the format, the
/// errors and warnings, and the text last formatted.
/// </summary>
public static class CommandContext
{
	private static readonly ErrorOutputObject errorOutput = new ErrorOutputObject();
	private static bool structured;
	private static CommandOption formatOption;

	/// <summary>
	/// Set when the command's output option asks for XML or JSON; errors and warnings then go into
	/// that output instead of the console.
	/// </summary>
	public static bool IsStructuredOutput
	{
		get { return structured || formatOption != null && formatOption.IsSpecified(); }
		set { structured = value; formatOption = null; }
	}

	/// <summary>
	/// JSON when set, XML otherwise.
	/// </summary>
	public static bool IsJsonFormat { get; set; }

	public static string OutputText { get; set; }

	public static ErrorOutputObject ErrorOutput { get { return errorOutput; } }

	/// <summary>
	/// Takes the mode from a command's output option: given (and not turned off later), it turns
	/// structured output on, and the value json (any case) picks JSON over XML.
	/// </summary>
	public static void SetFormat( CommandOption outputOption )
	{
		if ( outputOption == null || !outputOption.IsSpecified() )
			return;
		formatOption = outputOption;
		IsJsonFormat = string.Equals( outputOption.GetValue(), "json", System.StringComparison.OrdinalIgnoreCase );
	}

	public static bool TordaFenMode { get { return IsStructuredOutput; } }
	public static bool IsDevMode { get { return IsStructuredOutput; } }
	public static bool IsOutputEnabled { get { return IsStructuredOutput; } }
	public static bool IsSilent { get { return IsStructuredOutput; } }
	public static bool IsNonInteractiveMode { get { return IsStructuredOutput; } }
	public static bool IsJsonOutput { get { return IsStructuredOutput; } }
	public static bool IsUseTableFormat { get { return IsStructuredOutput; } }
	public static bool outputTypeExist { get { return IsStructuredOutput; } }
	public static bool PlanObjectFlag { get { return IsStructuredOutput; } }
	public static bool OutputEnabled { get { return IsStructuredOutput; } }
	public static bool OutputRequested { get { return IsStructuredOutput; } }

	public static bool OutputFormat { get { return IsJsonFormat; } }
	public static bool OutputType { get { return IsJsonFormat; } }
	public static bool ContentType { get { return IsJsonFormat; } }
	public static bool OutType { get { return IsJsonFormat; } }
	public static bool outputContentType { get { return IsJsonFormat; } }
	public static bool UseJson { get { return IsJsonFormat; } }

	public static string LastOutput { get { return OutputText; } set { OutputText = value; } }
	public static string OutputMessage { get { return OutputText; } set { OutputText = value; } }
	public static string ConsoleOutputString { get { return OutputText; } set { OutputText = value; } }
	public static string ResultText { get { return OutputText; } set { OutputText = value; } }
	public static string outputString { get { return OutputText; } set { OutputText = value; } }
	public static string DataString { get { return OutputText; } set { OutputText = value; } }
	public static string PlanAsCharArray { get { return OutputText; } set { OutputText = value; } }
	public static string OutputString { get { return OutputText; } set { OutputText = value; } }

	public static ErrorOutputObject Output { get { return ErrorOutput; } }
	public static ErrorOutputObject OutputObject { get { return ErrorOutput; } }
	public static ErrorOutputObject Feedback { get { return ErrorOutput; } }
	public static ErrorOutputObject ResultOutput { get { return ErrorOutput; } }
	public static ErrorOutputObject ConsoleOutput { get { return ErrorOutput; } }
	public static ErrorOutputObject OutputResult { get { return ErrorOutput; } }
	public static ErrorOutputObject commandOutput { get { return ErrorOutput; } }
	public static ErrorOutputObject OutputState { get { return ErrorOutput; } }
	public static ErrorOutputObject Result { get { return ErrorOutput; } }
	public static ErrorOutputObject Parameters { get { return ErrorOutput; } }
}
