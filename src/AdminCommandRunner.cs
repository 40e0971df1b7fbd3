/*
 * Adds an "admin" command that reruns another command of this program elevated: it starts this
 * program's assembly through the shell with the runas verb, passes the same settings file, waits
 * for that process and prints its exit code. Without -command it writes an error and starts
 * nothing.
 */
using System.Diagnostics;
using TorbeRo.Backup.Engine;

/// <summary>
/// Runs a command of this program with administrator rights: in a new process of the program,
/// started elevated on the same settings file, whose exit code it reports.
/// </summary>
public class AdminCommandRunner : CommandBase
{
    private CommandOption commandOption;

    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption("admin", "Run a command of this program on the same settings, as the administrator.");
        return CommandWord;
    }

    protected override string GetCommandName()
    {
        return "Runs a command of this program with administrator rights.";
    }

    protected override void InitializeCommand()
    {
        commandOption = new CommandOption("command", "The command and its options, as one quoted text.", "text");
        base.GetOutputWriter().Add(commandOption);
        base.InitializeCommand();
    }

    protected override void OnExecute()
    {
        if (!commandOption.IsSpecified())
        {
            MessageLog.WriteError("Give the command to run with -command.");
            FlushOutput();
            return;
        }

        var process = new Process();
        process.StartInfo.FileName = typeof(AdminCommandRunner).Assembly.Location;
        // The command text goes in as given; -engineconfigfile makes the elevated process read
        // this process's settings file.
        process.StartInfo.Arguments = commandOption.GetValue() + " -engineconfigfile " + PathCombiner.QuotePath(EngineSettings.FileName);
        // The runas verb needs shell execute to request elevation.
        process.StartInfo.UseShellExecute = true;
        process.StartInfo.Verb = "runas";
        process.Start();
        // Blocks until the elevated process exits, so ExitCode can be read next.
        process.WaitForExit();
        WriteFormatted("The command ended with exit code {0}.", process.ExitCode);
    }
}
