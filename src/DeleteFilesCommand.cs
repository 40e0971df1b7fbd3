/*
 * Deletes backed-up files and folders from a storage account picked by the account option.
 * OnExecute applies the proxy, resolves the account, connects a network share if the account uses
 * one, and checks the storage connection. It then turns each path and wildcard value into an item,
 * expands folders into the backup versions they hold, grouped by storage target, and runs one
 * DeleteTask per target. ExcluderExclude records what each task reports as deleted, the hiding
 * AddDefaultOptions writes the collected Output, and the isNetwork field tells Disconnect whether
 * a share was connected.
 */
using System;
using System.Collections.Generic;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;

public class DeleteFilesCommand : CommandBase
{
    private bool isNetwork;

    private CommandOption m_paths;

    private CommandOption m_wildcards;

    public CommandOption CreateCommandWord()
    {
        var greetings = Resources.strDeleteFilesAndFolders_GetParameter_Delete_files_and_folders_from_storage;
        CommandWord = new CommandOption(Resources.strDeleteFilesAndFolders, greetings + Environment.NewLine);
        return CommandWord;
    }

    protected override void InitializeCommand()
    {
        var factory = new PlanFactory();
        // The account option comes from a PlanFactory template and is registered before the path
        // and wildcard options.
        AccountNameOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Verify);
        base.GetOutputWriter().Add(AccountNameOption);

        m_paths = new CommandOption(Resources.strPath, Resources.strDeleteFilesAndFolders_Argument_Path);
        m_paths.GetAliases().Add(Resources.strPath);
        base.GetOutputWriter().Add(m_paths);

        m_wildcards = new CommandOption(Resources.strWildCard, Resources.strFileNameWildCard);
        m_wildcards.GetAliases().Add("*.ext");
        base.GetOutputWriter().Add(m_wildcards);

        base.AddDefaultOptions();
        base.InitializeCommand();
    }

    protected override string GetCommandName()
    {
            return Resources.strDeleteFilesAndFoldersCommandHelp;
    }

    protected override void OnExecute()
    {
        TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.ApplyProxy();

        // A null account means the lookup failed; no share is connected yet, so returning needs no
        // disconnect.
        TargetAccount = FindAccountByName(AccountNameOption);
        if (TargetAccount == null)
        {
            FlushOutput();
            return;
        }

        var accountID = TargetAccount.AccountID;
        // The share is connected before the session is created, and isNetwork is set so the exits
        // after the connection check can disconnect it.
        if (NetworkShareHelper.IsNetworkShare(accountID))
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.FindShareAndConnect(accountID);
            isNetwork = true;
        }
        Output.Account.Name = TargetAccount.DisplayName;
        Output.Account.ID = TargetAccount.ID;
        var storageProvider = new BackupSession(TargetAccount, true, false);

        try
        {
            // Only an exception stops the command here; if the check returns false, no message is
            // written and execution continues.
            if (((BackupTarget)storageProvider).GetSourcePathType().IsValid())
            {
                Output.Account.Connection = "connected successfully";
                WriteMessage(Resources.strDeleteFilesAndFolders_Account_succesfuly_connected);
            }
        }
        catch (Exception ex)
        {
            MessageLog.WriteError(Resources.strDeleteFilesAndFolders_Unable_to_connect_to, ex.Message);
            FlushOutput();
            Disconnect(isNetwork);
            return;
        }

        // Path values are resolved first, then wildcard masks, all into one list; a value that
        // resolves to nothing is logged as a warning and skipped. Output.ToDelete records the
        // option text as given, not the resolved path.
        var paths = new List<DeletableItem>();

        if (m_paths.IsSpecified())
        {
            foreach (var path in m_paths.GetValues())
            {
                var file = storageProvider.GetFile(path);
                if (file != null)
                {
                    paths.Add(file);
                    WriteFormatted(Resources.strDeleteFilesAndFolders_File, path);
                    Output.ToDelete.Add(path);
                }
                else
                {
                    MessageLog.WriteWarning(Resources.strDeleteFilesAndFolders_Unable_get_of_this_file_or_directory, path);
                }
            }
        }

        if (m_wildcards.IsSpecified())
        {
            foreach (var wildcard in m_wildcards.GetValues())
            {
                var file = storageProvider.GetFileByMask(wildcard);
                if (file != null)
                {
                    paths.Add(file);
                    WriteFormatted(Resources.strDeleteFilesAndFolders_Wildcard, wildcard);
                    Output.ToDelete.Add(wildcard);
                }
                else
                {
                    MessageLog.WriteWarning(Resources.strDeleteFilesAndFolders_Unable_get_of_this_wilcard, wildcard);
                }
            }
        }

        // Items are expanded breadth-first: a folder contributes the backup sources of its own
        // files and pushes its subfolders onto the queue. Versions are grouped by the target each
        // item reports, and a key is added even when nothing ends up in its list. For example, a
        // folder holding file f with 2 sources and a subfolder B holding file g with 1 source
        // gives 2 versions on the folder's pass and 1 more when B is dequeued.
        var queue = new Queue<DeletableItem>(paths);
        var dict = new Dictionary<BackupTarget, List<BackupVersion>>();

        while (queue.Count > 0)
        {
            var dequed = queue.Dequeue();

            if (!dict.ContainsKey(dequed.GetTarget()))
            {
                dict.Add(dequed.GetTarget(), new List<BackupVersion>());
            }

            if (dequed is BackupVersion)
            {
                dict[dequed.GetTarget()].Add((BackupVersion) dequed);
            } else if (dequed is FileItem)
            {
                // A file named directly with no backup sources is logged as an error; files found
                // inside a folder are added without this check.
                if (((FileItem)dequed).GetBackupSources().Count > 0)
                {
                    dict[dequed.GetTarget()].AddRange(((FileItem)dequed).GetBackupSources());
                }
                else
                {
                    var error = string.Format(Resources.strDeleteFilesAndFolders_Empty_path, dequed.GetPath());
                    MessageLog.WriteError(error);
                }
            }
            else if (dequed is FolderItem)
            {
                foreach (FileItem path in ((FolderItem)dequed).GetFiles())
                {
                    dict[dequed.GetTarget()].AddRange(path.GetBackupSources());
                }

                foreach (FolderItem dir in ((FolderItem)dequed).GetSubfolders())
                {
                    queue.Enqueue(dir);
                }
            }
        }

        if (dict.Count > 0)
        {
            foreach (var key in dict.Keys)
            {
                // Each target gets its own DeleteTask. The handler is attached before Start, so
                // reports sent during the run reach ExcluderExclude.
                var excluder = new DeleteTask(key);
                try 
                { 
                    excluder.AddDeletedHandler(ExcluderExclude);
                    excluder.Start(key.GetSourcePathType(), dict[key]);

                    // Polling every 500 ms blocks until the task stops, so the tasks for different
                    // targets never overlap.
                    while (excluder.IsRunning())
                    {
                        //Wait until all files are deleted
                        System.Threading.Thread.Sleep(500);
                    }
                }
                finally
                {
                    // The task is disposed even when Start throws; that exception is not caught
                    // here and leaves OnExecute.
                    excluder.Dispose();
                }                    
            }
        }

        // Because the call is made on this, the hiding AddDefaultOptions below runs and writes the
        // structured output.
        this.AddDefaultOptions();
        Disconnect(isNetwork);
    }
    private void Disconnect(bool isNetwork)
    {
        if (isNetwork)
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.DisconnectAllShares();
        }
    }
    private void ExcluderExclude(object sender, DeleteEventArgs e)
    {
        // A DeleteOperationResult carries several items: FileDeleteResult entries count as
        // deleted, and any other entry is logged as a failure. Any other event item is counted as
        // deleted as a whole.
        var res = e.GetItem() as DeleteOperationResult;
        if (res != null)
        {
            foreach (BackupItem osr in res.GetItems())
            {
                if (osr is FileDeleteResult)
                {
                    WriteFormatted(Resources.strDeleteFilesAndFolders_File_deleted, osr.GetPath());
                    Output.Deleted.Add(osr.GetPath());
                }
                else
                {
                    MessageLog.WriteError(Resources.strDeleteFilesAndFolders_File_deleted_unableto, osr.GetPath());
                }
            }
        }
        else
        {
            WriteFormatted(Resources.strDeleteFilesAndFolders_File_deleted, e.GetItem().GetPath());
            Output.Deleted.Add(e.GetItem().GetPath());
        }
    }

    /// <summary>
    /// Hides the base method of the same name and runs only when called through this type. It
    /// writes the result, errors and warnings to standard output as JSON or the other format, then
    /// clears Output.
    /// </summary>
    public new void AddDefaultOptions()
    {
        if (CommandContext.IsStructuredOutput)
        {
            Output.Result = GetResultMessage();
            Output.Errors = CommandContext.ErrorOutput.Errors;
            Output.Warnings = CommandContext.ErrorOutput.Warnings;
            CommandContext.OutputText = OutputFormatter<TorbeRo.Backup.CommandLine.Output.DeleteFilesAndFoldersInfo>.GetString(Output, CommandContext.IsJsonFormat);
            TorbeRo.Backup.CommandLine.Output.CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, TorbeRo.Backup.CommandLine.Output.OutputType.StdOut);
            TorbeRo.Backup.CommandLine.Output.CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, TorbeRo.Backup.CommandLine.Output.OutputType.StdOut);
            Output.Clear();
        }
    }

    /// <summary>
    /// Collects the account, the requested paths and the deleted paths across OnExecute and the
    /// delete handler until the structured output is written.
    /// </summary>
    public TorbeRo.Backup.CommandLine.Output.DeleteFilesAndFoldersInfo Output = new TorbeRo.Backup.CommandLine.Output.DeleteFilesAndFoldersInfo();
}
