using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// One option of a command, or one command word in a command registry. It is given on the command
/// line as -name (or /name) followed by its value, unless it is a switch.
/// </summary>
public class CommandOption
{
	private static readonly string[] TrueWords = { "true", "yes", "on", "1" };
	private static readonly string[] FalseWords = { "false", "no", "off", "0" };

	private readonly string name;
	private readonly string description;
	private readonly string valueHint;
	private readonly bool isSwitch;
	private readonly List<string> aliases = new List<string>();
	private readonly List<string> values = new List<string>();
	private bool specified;
	private bool enabled = true;
	private bool visible = true;
	private bool masked;

	public CommandOption( string name, string description )
	{
		this.name = name;
		this.description = description;
	}

	public CommandOption( string name, string description, bool isSwitch ) : this( name, description )
	{
		this.isSwitch = isSwitch;
	}

	public CommandOption( string name, string description, string valueHint ) : this( name, description )
	{
		this.valueHint = valueHint;
	}

	public string Name { get { return name; } }

	public string Description { get { return description; } }

	public string ValueHint { get { return valueHint; } }

	public bool IsSwitch { get { return isSwitch; } }

	public bool IsVisible { get { return visible; } }

	/// <summary>
	/// The other words that name this option or command.
	/// </summary>
	public List<string> GetAliases() { return aliases; }

	public void SetVisible( bool isVisible ) { visible = isVisible; }

	/// <summary>
	/// A masked option's value is a secret: it is never written to the log.
	/// </summary>
	public void SetMasked( bool isMasked ) { masked = isMasked; }

	/// <summary>
	/// A disabled option is not taken from the command line and never reads as specified.
	/// </summary>
	public void SetEnabled( bool isEnabled ) { enabled = isEnabled; }

	public void SetSpecified( bool isSpecified ) { specified = isSpecified; }

	public void SetValue( string value )
	{
		values.Clear();
		values.Add( value );
		specified = true;
	}

	/// <summary>
	/// True when the word is this option's name or one of its aliases, with or without a leading
	/// - or /, in any case.
	/// </summary>
	public bool IsCommand( string word )
	{
		if ( word == null )
			return false;
		var bare = Strip( word );
		return string.Equals( Strip( name ), bare, StringComparison.OrdinalIgnoreCase )
			|| aliases.Any( a => string.Equals( Strip( a ), bare, StringComparison.OrdinalIgnoreCase ) );
	}

	internal static string Strip( string word )
	{
		return word.TrimStart( '-', '/' );
	}

	internal bool Accept( string value )
	{
		if ( !enabled )
			return false;
		specified = true;
		if ( value != null )
			values.Add( value );
		return true;
	}

	internal bool TakesValue { get { return !isSwitch; } }

	internal bool NeedsValue { get { return !isSwitch && valueHint != null; } }

	public bool IsSpecified() { return enabled && specified; }

	public bool HasValue() { return IsSpecified() && values.Count > 0; }

	/// <summary>
	/// The first value given, or an empty string.
	/// </summary>
	public string GetValue() { return values.Count > 0 ? values[ 0 ] : string.Empty; }
	public string Value { get { return GetValue(); } }

	/// <summary>
	/// Every value given, in order, when the option is repeated.
	/// </summary>
	public string[] GetValues() { return values.ToArray(); }

	public bool IsOneOf( params string[] allowed ) { return IsOneOf( allowed, false ); }

	public bool IsOneOf( string[] allowed, bool reportError )
	{
		var ok = allowed.Any( a => string.Equals( a, GetValue(), StringComparison.OrdinalIgnoreCase ) );
		if ( !ok && reportError )
			MessageLog.WriteError( "Invalid value '{0}' for option {1}. Allowed values: {2}", GetValue(), name, string.Join( ", ", allowed ) );
		return ok;
	}

	public void ReportInvalid()
	{
		MessageLog.WriteError( "Invalid value '{0}' for option {1}", GetValue(), name );
	}

	/// <summary>
	/// A switch, or an option given without a value, reads as true.
	/// </summary>
	public bool GetBoolValue()
	{
		if ( !HasValue() )
			return IsSpecified();
		return TrueWords.Contains( GetValue().Trim().ToLowerInvariant() );
	}

	/// <summary>
	/// Given and not turned off: a switch, or a value that is no false word (a number of days, say).
	/// </summary>
	public bool IsEnabled() { return HasValue() ? !IsFalseValue() : IsSpecified(); }

	/// <summary>
	/// True for a word that reads as yes or no.
	/// </summary>
	public static bool IsBooleanWord( string word )
	{
		return word != null && ( TrueWords.Contains( word.Trim().ToLowerInvariant() ) || FalseWords.Contains( word.Trim().ToLowerInvariant() ) );
	}

	public bool IsFalseValue()
	{
		return HasValue() && FalseWords.Contains( GetValue().Trim().ToLowerInvariant() );
	}

	public bool IsBooleanValue( bool reportError = false )
	{
		var word = GetValue().Trim().ToLowerInvariant();
		if ( !HasValue() || TrueWords.Contains( word ) || FalseWords.Contains( word ) )
			return true;
		if ( reportError )
			ReportInvalid();
		return false;
	}

	public bool TryParseInt( bool reportError = false )
	{
		int result;
		if ( int.TryParse( GetValue(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result ) )
			return true;
		if ( reportError )
			ReportInvalid();
		return false;
	}

	public int GetIntValue() { return int.Parse( GetValue(), NumberStyles.Integer, CultureInfo.InvariantCulture ); }

	/// <summary>
	/// A period as TimeSpan writes it: a plain number is a number of days, d.hh:mm:ss is exact.
	/// </summary>
	public bool TryParseTimeSpan( bool reportError = false )
	{
		TimeSpan result;
		if ( TimeSpan.TryParse( GetValue(), CultureInfo.InvariantCulture, out result ) )
			return true;
		if ( reportError )
			ReportInvalid();
		return false;
	}

	public TimeSpan GetTimeSpan() { return TimeSpan.Parse( GetValue(), CultureInfo.InvariantCulture ); }

	public Guid GetGuidValue() { return new Guid( GetValue() ); }

	public DateTime ToDate() { return DateTime.Parse( GetValue(), CultureInfo.CurrentCulture ); }

	public override string ToString()
	{
		return masked ? name + " ***" : name + " " + string.Join( " ", values );
	}
}
