using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Turns sizes, dates and lists into the text that commands print.
/// </summary>
public static class FilterFormatter
{
	private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

	/// <summary>
	/// A byte count as text in the largest unit that keeps it at 1 or more, e.g. "1.5 MB".
	/// </summary>
	public static string Format( long bytes )
	{
		double value = bytes;
		int unit = 0;
		while ( Math.Abs( value ) >= 1024 && unit < Units.Length - 1 )
		{
			value /= 1024;
			unit++;
		}
		return string.Format( CultureInfo.CurrentCulture, "{0:0.##} {1}", value, Units[ unit ] );
	}

	/// <summary>
	/// The items separated by commas.
	/// </summary>
	public static string BuildString( IEnumerable<string> items )
	{
		return string.Join( ", ", items );
	}

	/// <summary>
	/// A date as a folder name, e.g. "2024-03-01_13-45-00"; empty when there is none.
	/// </summary>
	public static string FormatFolderDate( DateTime? date )
	{
		return date.HasValue ? date.Value.ToString( "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture ) : string.Empty;
	}
}
