using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// A command's set of options: it parses the command's arguments into them, counts the errors and
/// builds the help text. Main also uses one as the registry of command words.
/// </summary>
public class OutputWriter
{
	private readonly List<CommandOption> options = new List<CommandOption>();
	private readonly List<CommandNote> notes = new List<CommandNote>();
	private string description = string.Empty;
	private bool requiredList;
	private bool showCommandWithoutHelp = true;
	private int errorCount;

	public List<CommandOption> Options { get { return options; } }

	public List<CommandNote> GetNotes() { return notes; }

	public int ErrorCount { get { return errorCount; } }

	/// <summary>
	/// Whether the command's options are listed as required in its usage line.
	/// </summary>
	public bool RequiredList { get { return requiredList; } }

	public void Add( CommandOption option ) { options.Add( option ); }

	public void Remove( CommandOption option ) { options.Remove( option ); }

	public void Insert( int index, CommandOption option ) { options.Insert( index, option ); }

	public int IndexOf( CommandOption option ) { return options.IndexOf( option ); }

	public void SetDescription( string text ) { description = text ?? string.Empty; }

	public void SetRequiredList( bool isRequired ) { requiredList = isRequired; }

	/// <summary>
	/// With false, the help leaves out the entries that have no description.
	/// </summary>
	public void SetShowCommandWithoutHelp( bool show ) { showCommandWithoutHelp = show; }

	public CommandOption FindCommand( string word )
	{
		return MatchingOptions( word ).FirstOrDefault();
	}

	/// <summary>
	/// The entries the word names: those whose name is typed in its exact case, or else those that
	/// match it in another case.
	/// </summary>
	private List<CommandOption> MatchingOptions( string word )
	{
		var exact = options.Where( o => new[] { o.Name }.Concat( o.GetAliases() ).Any( a => CommandOption.Strip( a ) == CommandOption.Strip( word ) ) ).ToList();
		return exact.Count > 0 ? exact : options.Where( o => o.IsCommand( word ) ).ToList();
	}

	public bool IsValidArgument( string word ) { return FindCommand( word ) != null; }

	/// <summary>
	/// The option that asks for XML or JSON output (a command's first default option), if any.
	/// </summary>
	public CommandOption FormatOption { get; set; }

	/// <summary>
	/// Reads -name value pairs and switches (a switch also takes a yes/no word). A word that starts
	/// with - or / and names no option of this set is an error (with its value), and so is a value
	/// that no option takes or a required value left out. The errors are reported once the output
	/// format the arguments ask for is known.
	/// </summary>
	public void Parse( string[] args )
	{
		errorCount = 0;
		var errors = new List<string>();
		for ( int i = 0; i < args.Length; i++ )
		{
			// Options of one name (a schedule's options for each schedule) take the word in turn.
			var matches = IsOptionWord( args[ i ] ) ? MatchingOptions( args[ i ] ) : new List<CommandOption>();
			var option = matches.FirstOrDefault( o => !o.IsSpecified() ) ?? matches.FirstOrDefault();
			if ( option == null )
			{
				errors.Add( string.Format( IsOptionWord( args[ i ] ) ? "Unknown option: {0}" : "Unexpected argument: {0}", args[ i ] ) );
				if ( IsOptionWord( args[ i ] ) && i + 1 < args.Length && !IsOptionWord( args[ i + 1 ] ) )
					i++;
				continue;
			}

			string value = null;
			bool takesNext = option.TakesValue || CommandOption.IsBooleanWord( i + 1 < args.Length ? args[ i + 1 ] : null );
			if ( takesNext && i + 1 < args.Length && FindOptionWord( args[ i + 1 ] ) == null )
				value = args[ ++i ];
			if ( value == null && option.NeedsValue )
				errors.Add( string.Format( "Option {0} needs a value", args[ i ] ) );
			else if ( !option.Accept( value ) )
				errors.Add( string.Format( "Option {0} is not available here", args[ i ] ) );
			else
				Log.Info( "CmdLine.Option " + option.Name );
		}
		CommandContext.SetFormat( FormatOption );
		errorCount = errors.Count;
		foreach ( var error in errors )
			MessageLog.WriteError( error );
	}

	private static bool IsOptionWord( string word )
	{
		return word.Length > 1 && ( word[ 0 ] == '-' || word[ 0 ] == '/' );
	}

	private CommandOption FindOptionWord( string word )
	{
		return IsOptionWord( word ) ? FindCommand( word ) : null;
	}

	public string GetHelpText()
	{
		var text = new StringBuilder();
		if ( description.Length > 0 )
			text.AppendLine( description );
		var shown = options.Where( o => o.IsVisible && ( showCommandWithoutHelp || !string.IsNullOrEmpty( o.Description ) ) ).ToList();
		if ( shown.Count > 0 )
			text.AppendLine( requiredList ? "Options (required):" : "Options:" );
		foreach ( var option in shown )
		{
			var head = option.Name + ( option.ValueHint != null ? " <" + option.ValueHint + ">" : string.Empty );
			if ( option.GetAliases().Count > 0 )
				head += " (" + string.Join( ", ", option.GetAliases() ) + ")";
			text.AppendLine( "  " + head.PadRight( 30 ) + " " + ( option.Description ?? string.Empty ).TrimEnd() );
		}
		foreach ( var note in notes )
			text.AppendLine( "  " + note.Name.PadRight( 30 ) + " " + note.Text );
		return text.ToString();
	}
}

/// <summary>
/// A named note printed at the end of a command's help.
/// </summary>
public class CommandNote
{
	public CommandNote( string name, string text )
	{
		Name = name;
		Text = text;
	}

	public string Name { get; private set; }

	public string Text { get; private set; }
}
