/*
 * Tests the option parser through an OutputWriter that holds three options: a valued option given
 * the extra alias "n", a switch, and an option built with a third argument. xUnit builds a fresh
 * instance for each test, so the options start unparsed each time. Console.Out is redirected so
 * that printed errors can be searched, and Dispose puts the previous writer back.
 */
using System;
using System.IO;
using Xunit;

/// <summary>
/// The option rules every command's parse rests on.
/// </summary>
public class OptionRulesTests : IDisposable
{
	private readonly TextWriter original = Console.Out;
	private readonly StringWriter console = new StringWriter();
	private readonly OutputWriter writer = new OutputWriter();
	private readonly CommandOption name = new CommandOption( "name", "the name" );
	private readonly CommandOption flag = new CommandOption( "flag", "a switch", true );
	private readonly CommandOption count = new CommandOption( "count", "a number", "n" );

	public OptionRulesTests()
	{
		// CommandContext is static and shared by all tests, so its output mode and its recorded
		// errors are reset before each test.
		Console.SetOut( console );
		CommandContext.IsStructuredOutput = false;
		CommandContext.ErrorOutput.Clear();
		// With this alias, "-n" fills name: the first test expects "/tmp/a" among name's values.
		name.GetAliases().Add( "n" );
		writer.Add( name );
		writer.Add( flag );
		writer.Add( count );
	}

	public void Dispose()
	{
		Console.SetOut( original );
	}

	[Fact]
	public void ValuesSwitchesAndAliases()
	{
		// Both "-n" and "/flag" are read as options, while "/tmp/a" after "-n" is taken as a
		// value. Repeating name collects its values in order.
		writer.Parse( new[] { "-n", "/tmp/a", "/flag", "-name", "b", "-count", "7" } );
		Assert.Equal( 0, writer.ErrorCount );
		Assert.Equal( new[] { "/tmp/a", "b" }, name.GetValues() );
		Assert.True( flag.GetBoolValue() );
		Assert.False( flag.HasValue() );
		Assert.Equal( 7, count.GetIntValue() );
	}

	[Fact]
	public void ASwitchTakesOnlyAYesNoWordAndAMissingRequiredValueIsAnError()
	{
		writer.Parse( new[] { "-flag", "no" } );
		Assert.True( flag.IsSpecified() );
		Assert.False( flag.GetBoolValue() );

		// There are three errors. "maybe" after the switch is unexpected, "-nosuch" is unknown and
		// its "5" goes unreported, and the trailing "-count" has no value.
		writer.Parse( new[] { "-flag", "maybe", "-nosuch", "5", "-count" } );
		Assert.Equal( 3, writer.ErrorCount );
		Assert.Contains( "Unexpected argument: maybe", console.ToString() );
		Assert.DoesNotContain( "Unexpected argument: 5", console.ToString() );
		Assert.Contains( "Option -count needs a value", console.ToString() );
	}

	[Fact]
	public void BadValuesAreReported()
	{
		// Parse accepts these values. Each check below that is passed true records one error,
		// which makes three.
		writer.Parse( new[] { "-name", "maybe", "-count", "x" } );
		Assert.False( name.IsBooleanValue( true ) );
		Assert.False( count.TryParseInt( true ) );
		Assert.False( name.IsOneOf( new[] { "a", "b" }, true ) );
		Assert.Equal( 3, CommandContext.ErrorOutput.Errors.Count );
		Assert.Contains( "Allowed values: a, b", console.ToString() );
	}

	[Fact]
	public void DisabledOptionIsRefusedAndNeverSpecified()
	{
		name.SetEnabled( false );
		writer.Parse( new[] { "-name", "x" } );
		Assert.Equal( 1, writer.ErrorCount );
		Assert.False( name.IsSpecified() );
	}
}
