using System;
using System.IO;
using TorbeRo.Backup.Engine;

/// <summary>
/// Base of the tests that run commands in this process: each test gets a data folder of its own
/// (through -engineconfigfile's setting) and the console's output.
/// </summary>
public abstract class CommandTest : IDisposable
{
	private readonly TextWriter original = Console.Out;
	protected readonly StringWriter Console_ = new StringWriter();
	protected readonly string DataFolder = Path.Combine( Path.GetTempPath(), "torbero-test-" + Guid.NewGuid().ToString( "N" ) );

	protected CommandTest()
	{
		Directory.CreateDirectory( DataFolder );
		EngineSettings.LoadUserEngineSettings( Path.Combine( DataFolder, EngineSettings.SettingsFileName ) );
		Console.SetOut( Console_ );
		CommandContext.IsStructuredOutput = false;
		CommandContext.IsJsonFormat = false;
		CommandContext.OutputText = null;
		CommandContext.ErrorOutput.Clear();
		ConsoleOutput.SetSilent( false );
	}

	public virtual void Dispose()
	{
		Console.SetOut( original );
		try
		{
			Directory.Delete( DataFolder, true );
		}
		catch ( IOException )
		{
		}
	}

	/// <summary>
	/// What the commands wrote so far.
	/// </summary>
	protected string Output { get { return Console_.ToString(); } }

	/// <summary>
	/// A folder of the test's own, inside its data folder.
	/// </summary>
	protected string Folder( string name )
	{
		var path = Path.Combine( DataFolder, name );
		Directory.CreateDirectory( path );
		return path;
	}
}
