/*
 * Launches an executable whose path comes from FileDialogHelper.GetPath, handing it the running
 * assembly's location through a formatted argument string. InitializeCommand registers one option,
 * and OnExecute uses whether that option was given to choose the argument for GetPath. An empty
 * path ends the command quietly, while failures while starting the process are logged and echoed
 * to the user.
 */
using App.Resources;
using TorbeRo.Backup.Engine;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

public class RestartAppCommand : CommandBase
{
    private CommandOption _backupStatusFile;
    public CommandOption CreateCommandWord()
    {
        // The help text gets a trailing newline so the next help entry starts on its own line.
        CommandWord = new CommandOption(StringTable.RestartAccountAlias(), StringTable.RestartAccountHelp() + Environment.NewLine);
        return CommandWord;
    }

    protected override string GetCommandName()
    {
        return StringTable.RestartUsage() + Environment.NewLine + Environment.NewLine
            + StringTable.RestartUsageDetails() + Environment.NewLine;
    }

    /// <summary>
    /// Init Arguments
    /// </summary>
    protected override void InitializeCommand()
    {
        _backupStatusFile = new CommandOption(StringTable.RestartServiceAlias(), StringTable.RestartServiceHelp());
        GetOutputWriter().Add(_backupStatusFile);
        GetOutputWriter().SetRequiredList(false);
        base.InitializeCommand();
    }


    /// <summary>
    /// Run
    /// </summary>
    protected override void OnExecute()
    {
        EngineSettings.Instance.Proxer.ApplyProxy();
        // GetPath receives true when the option was not given, and false when it was.
        string exeFile = FileDialogHelper.GetPath(!_backupStatusFile.IsSpecified());

        if (string.IsNullOrEmpty(exeFile))
            return;

        try
        {
            FileInfo fi = new FileInfo(exeFile);

            WriteMessage(StringTable.RestartingMessage());

            Process p = new Process();
            p.StartInfo.FileName = fi.FullName;
            p.StartInfo.WorkingDirectory = fi.DirectoryName;
            // The assembly location is passed through QuotePath before it fills the format string.
            string execLocation = PathCombiner.QuotePath(Assembly.GetExecutingAssembly().Location);
            p.StartInfo.Arguments = string.Format(StringTable.RestartCommandLineFormat(), execLocation);
            p.Start();
            // Dispose only releases this Process object; the started program keeps running after
            // this command returns.
            p.Dispose();
        }
        catch (Exception e)
        {
            // Any exception from building the FileInfo or starting the process ends up here, and
            // it is not rethrown.
            Log.Error(StringTable.RestartFailedMessage(), e);
            WriteMessage(e.Message);
        }
    }
}
