/*
 * Deletes one disk image backup, chosen by date, from a backup account's storage and reports each
 * deleted file either as a message or as structured output. CanExecute runs first. It checks the
 * account and date options, stores the account in TargetAccount, builds StorageSession and parses
 * the date into backupDate and m_backupDatePDT. OnExecute relies on all of that state. It may
 * connect a network share, then finds the backup, runs a DeleteTask and waits for it to finish.
 * The progress handler fills Output as items are deleted, and AddDefaultOptions writes Output and
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Resources;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.BackupBrowser.DiskImage;

public class DeleteDiskImageCommand : CommandBase
{
    /// <summary>
    /// Gathers the account, the backup date text and the deleted file keys; in structured mode
    /// AddDefaultOptions serializes it and then clears it.
    /// </summary>
    public DeleteIbbInfo Output = new DeleteIbbInfo();

    /// <summary>
    /// Set only when OnExecute connects a share, so that every exit path can pass it to
    /// DisconnectSharedDrive.
    /// </summary>
    private bool m_disconnectSharedDrive;
    private CommandOption m_backupDate;
    /// <summary>
    /// Raw option text, copied into Output.Backup; m_backupDatePDT holds the parsed value used for
    /// the lookup.
    /// </summary>
    private string backupDate;
    private DateTime m_backupDatePDT;

    /// <summary>
    /// Creates a new CommandWord on each call.
    /// </summary>
    public CommandOption CreateCommandWord()
    {
        // Replaces the CommandWord field each time and appends a newline to the description.
        CommandWord = new CommandOption(StringTable.AccountOptionName(), StringTable.AccountOptionDescription() + Environment.NewLine);
        return CommandWord;
    }

    protected override string GetCommandName()
    {
        return StringTable.IbbCommandName();
    }

    protected override void OnExecute()
    {
        // A share connection is made when a path was given or when either the account or the live
        // connection is restore-only.
        if (PathOption.IsSpecified() || TargetAccount.IsRestoreOnly || StorageSession.Connection.IsRestoreOnly)
        {
            var shareName = ShareResolver.GetShareNameInUrl(StorageSession.Connection);

            m_disconnectSharedDrive = true;

            if (ShareLoginOption.IsSpecified())
            {
                // When a login is given without a password, the password falls back to
                // StringTable.DefaultSharePassword().
                var password = SharePasswordOption.IsSpecified() ? SharePasswordOption.GetValue() : StringTable.DefaultSharePassword();
                var share = new TorbeRo.Client.Options.NetworkCredentialsSettings
                                {
                                    Share = shareName,
                                    Login = ShareLoginOption.GetValue(),
                                    Password = password
                                };

                // The credentials are added to EngineSettings before the connect call below, which
                // uses the same share name.
                EngineSettings.Instance.NetworkShares.Add(share);
            }

            EngineSettings.Instance.FindShareAndConnect(ShareResolver.GetShareNameInUrl(StorageSession.Connection));
        }

        // Uses the date parsed in CanExecute.
        DiskImageBackup backup = FindBackup(m_backupDatePDT);

        if (backup != null)
        {
            Output.Backup = backupDate;
            var logItems = new List<BackupItem> {};

            // StartDelete supplies the items to delete, and they are passed to the DeleteTask as
            // one list.
            logItems.AddRange(backup.StartDelete());
            using (var factory = new DeleteTask(StorageSession))
            {
                // The handler is attached before CreateCommands, so progress events raised once
                // work starts are not missed.
                factory.NotifyProgressChanged += OnNotifyProgressChanged;
                factory.CreateCommands(logItems);  
                // Blocks the calling thread and polls every 500 ms until the task stops running.
                while (factory.IsRunning())
                    System.Threading.Thread.Sleep(500);
                // On failure the error is logged, output flushed and the share disconnected, and
                // the return skips AddDefaultOptions; the using block still disposes the task.
                if (factory.GetException() != null)
                {
                    MessageLog.WriteError(factory.GetException().Message);
                    FlushOutput();
                    DisconnectSharedDrive(m_disconnectSharedDrive);
                    return;
                }
            }

            AddDefaultOptions();
            DisconnectSharedDrive(m_disconnectSharedDrive);
        }
        else
        {
            MessageLog.WriteError(Resources.strSpecifiedImageBasedBackupIsNotFound);
            FlushOutput();
            DisconnectSharedDrive(m_disconnectSharedDrive);
        }
    }

    /// <summary>
    /// Disconnects every share known to EngineSettings, not only the one this command connected.
    /// </summary>
    private void DisconnectSharedDrive(bool disconnectSharedDrive)
    {
        if (disconnectSharedDrive)
        {
            EngineSettings.Instance.DisconnectAllShares();
        }
    }

    protected override void InitializeCommand()
    {
        var planFactory = new PlanFactory();

        // The account name and id options come from the Verify and Cleanup plan templates;
        // CanExecute later reads them as the account name and id.
        AccountNameOption = planFactory.GetPlanTemplate(PlanFactory.PlanKind.Verify);
        base.GetOutputWriter().Add(AccountNameOption);

        AccountIdOption = planFactory.GetPlanTemplate(PlanFactory.PlanKind.Cleanup);
        base.GetOutputWriter().Add(AccountIdOption);

        PathOption = new CommandOption(StringTable.SharedDiskPathOption(), StringTable.CachedString516());
        base.GetOutputWriter().Add(PathOption);

        ShareLoginOption = new CommandOption(StringTable.SharedDiskLoginOption(), StringTable.SharedDiskLoginDescription());
        ShareLoginOption.GetAliases().Add(StringTable.CachedString510());
        base.GetOutputWriter().Add(ShareLoginOption);

        SharePasswordOption = new CommandOption(StringTable.SharedDiskPasswordOption(), StringTable.SharedDiskPasswordDescription());
        SharePasswordOption.GetAliases().Add(StringTable.SharedDiskPasswordAlias());
        // Masked so that the password is not shown as typed.
        SharePasswordOption.SetMasked(true);
        base.GetOutputWriter().Add(SharePasswordOption);

        m_backupDate = new CommandOption(StringTable.IbbDateOption(), StringTable.IbbDateDescription());
        base.GetOutputWriter().Add(m_backupDate);

        // Explicitly calls the base version; the hiding AddDefaultOptions below writes output
        // instead of registering options.
        base.AddDefaultOptions();

        base.InitializeCommand();
    }

    protected override bool CanExecute()
    {
        if (!base.CanExecute())
            return false;

        // At least one of the two account options is required; the error names them by building
        // the same templates again.
        if (!AccountNameOption.IsSpecified() && !AccountIdOption.IsSpecified())
        {
            var taskInfo = new PlanFactory();
            MessageLog.WriteError(Resources.strNoneOfTheseParametersIsNotSet, taskInfo.GetPlanTemplate(PlanFactory.PlanKind.Verify).Name, taskInfo.GetPlanTemplate(PlanFactory.PlanKind.Cleanup).Name);
            return false;
        }

        var backupConnection = FindAccountByNameOrId(AccountNameOption, AccountIdOption, false);
        if (backupConnection == null)
        {
            MessageLog.WriteError(Resources.strSelectedConnectionIsNotValid);
            return false;
        }

        TargetAccount = backupConnection;
        Output.Account.Name = TargetAccount.DisplayName;
        Output.Account.ID = TargetAccount.ID;
        WriteMessage(string.Format(Resources.strAccountId, TargetAccount.ID));
        WriteMessage(string.Format(Resources.strAccountName, TargetAccount.DisplayName));

        var isWritable = true;
        if (PathOption.IsSpecified())
        {
            // Works on a clone so that the found account keeps its own BackupPath; a session built
            // on a custom path is opened with isWritable false.
            var sharedBackup = TargetAccount.Clone();
            sharedBackup.BackupPath = PathOption.GetValue();
            TargetAccount = sharedBackup;
            EngineSettings.Instance.FindShareAndConnect(ShareResolver.GetShareNameInUrl(sharedBackup));
            isWritable = false;
        }

        SetSource(TargetAccount, isWritable);

        // The date is checked only after StorageSession has been built.
        if (!m_backupDate.IsSpecified())
        {
            MessageLog.WriteError(Resources.strBackupDateIsNotSpecified);
            return false;
        }

        backupDate = m_backupDate.GetValue();
        // Parsed with the invariant culture, and text without a time zone is taken as local time;
        // on failure the error names the option.
        if (!DateTime.TryParse(backupDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out m_backupDatePDT))
        {
            MessageLog.WriteError(Resources.strInvalidValueInParameter, m_backupDate.Name);
            return false;
        }

        return true;
    }

    private void SetSource(TorbeRo.Backup.Engine.Cloud.Connection.BaseConnection backupAccountInfo, bool isWritable)
    {
        // Builds the session with metadata retrieval, verification and deletion, VSS data deletion
        // and mounted volumes all turned off, and takes the drive and compression settings from
        // EditionInfo.
        StorageSession = new BackupSession(backupAccountInfo, isWritable, false);
        StorageSession.ActionMetadata = false;
        StorageSession.DefaultDrive = EditionInfo.GetDefaultDrive();
        StorageSession.DeleteMetadata = false;
        StorageSession.DeleteVssData = false;
        StorageSession.IncludeMountedDriveVolumes = false;
        StorageSession.GetMetadata = false;
        StorageSession.VerifyMetadata = false;
        StorageSession.CompressMetadata = EditionInfo.GetCompressProtocol();
        StorageSession.MetadataCompressMode = EditionInfo.GetCompressLevel();
    }

    private DiskImageBackup FindBackup(DateTime backupdate)
    {
        // ActionMetadata is false after SetSource, so true is passed as the third argument.
        var factory = BackupBrowserFactory.Create(StorageSession.Connection, StorageSession.BackupPolicy, !StorageSession.ActionMetadata);
        DiskImageBackup backup = factory.FindBackupForBackupDate(backupdate);

        return backup;
    }

    private void OnNotifyProgressChanged(object sender, DeleteEventArgs e)
    {
        // A DeleteOperationResult is a batch: FileDeleteResult items are reported and recorded as
        // deleted, and any other item is logged as an error. Any other LogInfo is treated as a
        // single deleted item keyed by its Key.
        var CollectionDeleteException = e.LogInfo as DeleteOperationResult;
        if (CollectionDeleteException != null)
        {
            foreach (var log in CollectionDeleteException.GetItems())
            {
                if (log is FileDeleteResult)
                {
                    WriteFormatted(Resources.strFileSuccessfullyDeleted, log.Key);
                    Output.DeletedFiles.Add(log.Key);
                }
                else
                {
                    MessageLog.WriteError(Resources.strInvalidOperationWith, log.Key);
                }
            }
        }
        else
        {
            WriteFormatted(Resources.strFileSuccessfullyDeleted, e.LogInfo.Key);
            Output.DeletedFiles.Add(e.LogInfo.Key);
        }
    }

    /// <summary>
    /// Hides the base method, so calls made through this class land here. It acts only in
    /// structured output mode: it fills Result, Errors and Warnings, serializes Output as JSON or
    /// the other format, sets the stdout content type, writes the text and then clears Output.
    /// </summary>
    public new void AddDefaultOptions()
    {
        if (CommandContext.IsStructuredOutput)
        {
            Output.Result = GetResultMessage();
            Output.Errors = CommandContext.ErrorOutput.Errors;
            Output.Warnings = CommandContext.ErrorOutput.Warnings;
            CommandContext.OutputText = OutputFormatter<DeleteIbbInfo>.GetString(Output, CommandContext.IsJsonFormat);

            TorbeRo.Backup.CommandLine.Output.CommandOutput.ToOutputContentType
                (CommandContext.IsJsonFormat, OutputType.StdOut);

            TorbeRo.Backup.CommandLine.Output.CommandOutput.ToOutput
                (CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
            Output.Clear();
        }
    }
}
