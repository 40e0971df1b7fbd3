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
}
