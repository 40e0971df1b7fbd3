/*
 * Implements a command that works on the configured storage connections and runs one action per
 * call, checked in a fixed order: list, details, seed, then rename. InitializeCommand creates and
 * registers the option objects that OnExecute later reads, so it must run before execution.
 * Listing probes each storage connection for validity and used space, writes one text line per
 * account and can also emit the collected AccountsList as structured output. The other actions
 * resolve a connection by display name through FindAccountByName, optionally run a seeding or
 * rename job, and finish with ShowAccountDetails, which runs a connection test and reports used
 * space.
 */
using System;
using System.Linq;
using App.Resources;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;

public class ConnectionLookup : CommandBase
{
    /// <summary>
    /// These option fields are created only in InitializeCommand; until then they are null, and
    /// OnExecute dereferences them.
    /// </summary>
    private CommandOption listOption;
    private CommandOption detailsOption;
    private CommandOption seedOption;
    private CommandOption renameOption;
    private CommandOption consoleOption;
    private CommandOption filterOption;

    /// <summary>
    /// Hides the base member and replaces CommandWord on every call.
    /// </summary>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(StringTable.v(), StringTable.W());
        // The aliases go onto the freshly created option, so repeated calls do not pile up
        // duplicate aliases.
        CommandWord.GetAliases().Add(StringTable.w());
        CommandWord.GetAliases().Add(StringTable.X());
        return CommandWord;
    }

    protected override string GetCommandName()
    {
            return StringTable.x();
    }

    /// <summary>
    /// Only the first specified of list, details, seed and rename runs. The console option is
    /// applied before any of them, and if none of the four is given, nothing else happens.
    /// </summary>
    protected override void OnExecute()
    {
        var accountsList = new AccountsList();
        if (consoleOption.IsSpecified())
        {
            ConsoleOutput.SetEncoding(consoleOption.GetValue());
        }
        if (listOption.IsSpecified())
        {
            if (EditionInfo.ad())
            {
                accountsList.MbsUser = string.Format(StringTable.Y(), EngineSettings.Instance.MBSUser);
                WriteFormatted(StringTable.Y(), new object[] { EngineSettings.Instance.MBSUser });
            }
            WriteMessage(StringTable.y());
            // Post-incremented while each line is formatted, so the first account is numbered 1
            // and the second 2.
            int index = 1;

            // Connections flagged NonStorageConnection are skipped, so the numbering counts
            // storage accounts only.
            foreach (var account in EngineSettings.Instance.Accounts.Where(op => !op.NonStorageConnection))
            {
                var session = new BackupSession(account, true, false);
                string error = null;
                bool isValid;
                // A failing validity check is caught so one broken account does not stop the
                // listing. The message is logged and also kept as the error passed to the
                // structured list.
                try
                {
                    isValid = ((BackupTarget)session).GetConnection().IsValid();
                }
                catch (Exception ex)
                {
                    isValid = false;
                    MessageLog.WriteError(StringTable.Z(), new string[] { ex.Message });
                    error = string.Format(StringTable.Z(), ex.Message);
                }
                // Used space is queried even when the connection proved invalid. A failure
                // replaces the default text with a formatted error instead of aborting.
                var quota = StringTable.m();
                try
                {
                    quota = session.GetUsedSpace(false).ToString();
                }
                catch (Exception ex)
                {
                    quota = string.Format(StringTable.z(), ex.Message);
                }
                // The quota text appears only for a valid account that is not restore-only. Every
                // other case gets the same fixed text.
                var status =
                    (account.NonStorageConnection
                                      ? StringTable.aA()
                                      : !isValid
                                            ? StringTable.aA()
                                            : account.IsRestoreOnly
                                                  ? StringTable.aA()
                                                  : quota);
                // For example, a valid account with quota text "5" is shown as that text wrapped
                // in the format, while an invalid one gets the fixed text and never shows the
                // status.
                var validity = isValid ? string.Format(StringTable.aa(), status) : StringTable.aA();
                var line = string.Format(
                                        StringTable.aB(),
                                        index++,
                                        account.ID,
                                        account.DisplayName) + validity;

                accountsList.AddAccountToList(account.ID, account.DisplayName, status, error);
                WriteMessage(line);
            }

            // In structured mode the collected list is written to standard output and the method
            // returns. Otherwise the text lines already written are the only output.
            if (CommandContext.IsStructuredOutput)
            {
                CommandContext.OutputText = OutputFormatter<AccountsList>.GetString(accountsList, CommandContext.IsJsonFormat);
                CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
                CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
                return;
            }
        }
        else if (detailsOption.IsSpecified())
        {
            // An unknown name has already produced a notice from FindAccountByName. The branch
            // then ends with no further output.
            var connection = FindAccountByName(detailsOption.GetValue());
            if (connection != null)
            {
                ShowAccountDetails(filterOption, connection);
                return;
            }
        }
        else if (seedOption.IsSpecified())
        {
            var connection = FindAccountByName(seedOption.GetValue());
            if (connection != null)
            {
                // The filter option's values are handed to the job, each progress event is printed
                // to the console, and details are shown only after Run returns.
                JobRunner seedingJob = new SeedingJob(connection, filterOption.GetValues());
                seedingJob.AddProgressHandler((sender, args) => Console.WriteLine(args.Params));
                seedingJob.Run();
                ShowAccountDetails(filterOption, connection);
                return;
            }
        }
        else if (renameOption.IsSpecified())
        {
            var connection = FindAccountByName(renameOption.GetValue());
            if (connection != null)
            {
                // These three connection types are rejected before any job is built, with an error
                // naming the connection.
                if (connection is MinioConnection || connection is BackblazeConnection ||
                    connection is OpenStackConnection)
                {
                    MessageLog.WriteError(Resources.SeedingRenameFilesInCloudNotSupported, new string[] { connection.DisplayName });
                    return;
                }

                JobRunner renameJob = new CloudRenameJob(connection, filterOption.GetValues());
                renameJob.AddProgressHandler((sender, args) => Console.WriteLine(args.Params));
                renameJob.Run();
                ShowAccountDetails(filterOption, connection);
            }
        }
    }

    protected override void InitializeCommand()
    {
        listOption = new CommandOption(StringTable.ab(), StringTable.aC());
        listOption.GetAliases().Add(StringTable.ac());
        // Base initialization runs only after all of them are registered.
        base.GetOutputWriter().Add(listOption);
        // Default options are added between the list and details options, so registration order
        // follows this sequence.
        AddDefaultOptions();
        detailsOption = new CommandOption(StringTable.aD(), StringTable.ad());
        detailsOption.GetAliases().Add(StringTable.aE());
        base.GetOutputWriter().Add(detailsOption);
        seedOption = new CommandOption(StringTable.ae(), StringTable.aF());
        seedOption.SetVisible(EditionInfo.aN());
        base.GetOutputWriter().Add(seedOption);
        renameOption = new CommandOption(StringTable.af(), StringTable.aG());
        base.GetOutputWriter().Add(renameOption);
        consoleOption = new CommandOption(StringTable.ag(), StringTable.aH());
        consoleOption.GetAliases().Add(StringTable.ah());
        // Masked, so the encoding value is hidden.
        consoleOption.SetMasked(true);
        base.GetOutputWriter().Add(consoleOption);
        filterOption = new CommandOption(StringTable.aI(), StringTable.ai());
        filterOption.GetAliases().Add(StringTable.aJ());
        base.GetOutputWriter().Add(filterOption);
        base.InitializeCommand();
    }

    /// <summary>
    /// The proxy is applied before testing. If another test is already running, only a notice is
    /// written and neither the test nor the used space is reported. Otherwise the tester runs with
    /// the filter option's values and its result is printed together with used space read through a
    /// new session.
    /// </summary>
    private void ShowAccountDetails(CommandOption option, BaseConnection connection)
    {
        WriteFormatted(StringTable.aj(), new object[] { connection.DisplayName });
        EngineSettings.Instance.Proxer.ApplyProxy();
        if (ConnectionTester.IsTestRunningElsewhere())
        {
            MessageLog.WriteNotice(StringTable.aK(), new string[0]);
            return;
        }
        var tester = new ConnectionTester(connection, null);
        tester.Run(null, option.GetValues(), true);
        var session = new BackupSession(connection, true, false);
        WriteFormatted(StringTable.ak(), new object[] { tester.GetResult(), FilterFormatter.Format(session.GetUsedSpace(false)) });
    }

    /// <summary>
    /// Display names are matched with an ordinal, case-insensitive comparison and the first match
    /// wins, so later accounts with the same name are never returned. A miss logs a notice and
    /// returns null, which callers must check.
    /// </summary>
    private BaseConnection FindAccountByName(string name)
    {
        BaseConnection found = null;
        foreach (var account in EngineSettings.Instance.Accounts)
        {
            if (string.Compare(account.DisplayName, name, StringComparison.OrdinalIgnoreCase) == 0)
            {
                found = account;
                break;
            }
        }
        if (found != null)
        {
            return found;
        }
        MessageLog.WriteNotice(StringTable.aL(), new string[] { name });
        return null;
    }

    /// <summary>
    /// The out parameter receives the account found by ID, or null when there is none. In that case
    /// the description uses a second format that shows only the ID.
    /// </summary>
    public string GetAccountDescription(Guid accountId, out BaseConnection connection)
    {
        string description;
        if ((connection = EngineSettings.Instance.GetAccountByID(accountId)) != null)
        {
            description
                = string.Format
                    (
                    StringTable.al()
                    , (connection = EngineSettings.Instance.GetAccountByID(accountId)).DisplayName
                    , accountId
                    );
        }
        else
        {
            description = string.Format(StringTable.aM(), accountId);
        }
        return description;
    }
}
