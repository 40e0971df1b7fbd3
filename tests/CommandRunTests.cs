/*
 * Exercises CommandBase.Run through the small EngineInfoCommand. A plain run prints the version
 * and product, help and unknown options print instead of running, and structured runs report their
 * errors as XML or JSON. The assembly attribute turns off parallel test runs, because these tests
 * share static state such as CommandContext and the engine settings.
 */
using System;
using System.IO;
using TorbeRo.Backup.Engine;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

/// <summary>
/// CommandBase.Run's flow, through EngineInfoCommand as Main creates and calls it.
/// </summary>
public class CommandRunTests : CommandTest
{
	private string Run( params string[] args )
	{
		var command = new EngineInfoCommand();
		command.CreateCommandWord();
		command.Run( args );
		return Output;
	}

	[Fact]
	public void PrintsVersionAndProduct()
	{
		var output = Run();
		Assert.Contains( EngineSettings.GetEngineVersion(), output );
		Assert.Contains( EngineSettings.ProductName, output );
	}

	[Fact]
	public void HelpOptionPrintsTheOptionsInsteadOfRunning()
	{
		var output = Run( "-P" );
		Assert.Contains( "MB", output );
		Assert.Contains( "P (p, Q, q, R)", output );
		Assert.DoesNotContain( EngineSettings.ProductName, output );
	}

	[Fact]
	public void UnknownOptionIsCountedAndReported()
	{
		var output = Run( "-nosuch" );
		Assert.Contains( "Unknown option: -nosuch", output );
		Assert.Contains( "l", output );
		Assert.Equal( 2, CommandContext.ErrorOutput.Errors.Count );
		Assert.DoesNotContain( EngineSettings.ProductName, output );
	}

	[Fact]
	public void StructuredRunFlushesCollectedErrorsAsXmlOrJson()
	{
		CommandContext.IsStructuredOutput = true;
		Run( "extra" );
		var xml = Output;
		Assert.Contains( "Content-Type: application/xml", xml );
		Assert.Contains( "Unexpected argument: extra", xml );
		Assert.Contains( "<Result>O</Result>", xml );
		// Flushing the structured output also empties the collected errors, so none carry over
		// into the next run.
		Assert.Empty( CommandContext.ErrorOutput.Errors );

		// IsJsonFormat is set on top of IsStructuredOutput, and the same error then appears in a
		// JSON Errors array.
		CommandContext.IsJsonFormat = true;
		Run( "extra" );
		Assert.Contains( "\"Errors\":[\"Unexpected argument: extra\"", Output );
	}
}
