/*
 * Stores login and password credentials for a network share in the engine settings.
 * InitializeCommand declares three options (share path, login, masked password), and CanExecute
 * rejects the run unless all three carry non-empty values. OnExecute normalizes the path, replaces
 * an existing entry for the same share or appends a new one, then saves the settings. ShareEdit
 * collects the outcome, and AddDefaultOptions serializes it when structured output is requested,
 * then clears it.
 */
using System;
using App.Resources;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.Engine;
using TorbeRo.Client.Options;
using TorbeRo.Backup.CommandLine.Properties;

public class AddNetworkCredentialsCommand : CommandBase
{
    #region declaration
    /// <summary>
    /// Filled during OnExecute and emptied by AddDefaultOptions after it is written; it stays
    /// populated when structured output is off.
    /// </summary>
    public NetWorkShareEdit ShareEdit = new NetWorkShareEdit();

    private CommandOption sharePathOption; //NetworkPath
    private CommandOption loginOption; //Login
    private CommandOption passwordOption; //Password
    #endregion

    #region methods
    public CommandOption CreateCommandWord()
    {
        return CommandWord = new CommandOption(StringTable.CachedString508(), Resources.strAddNetworkCredentials_GetParameter_Add_network_credentials);
    }

    protected override void InitializeCommand()
    {
        sharePathOption = new CommandOption(StringTable.NetworkPathName(), Resources.strAddNetworkCredentials_Argument_Specify_share_path);
        sharePathOption.GetAliases().Add(StringTable.CachedString509());
        base.GetOutputWriter().Add(sharePathOption);

        loginOption = new CommandOption(StringTable.LoginName(), Resources.strAddNetworkCredentials_Argument_Specify_share_login);
        loginOption.GetAliases().Add(StringTable.CachedString510());
        base.GetOutputWriter().Add(loginOption);

        passwordOption = new CommandOption(StringTable.PasswordName(), Resources.strAddNetworkCredentials_Argument_Specify_share_password);
        passwordOption.GetAliases().Add(StringTable.PasswordAlias());
        passwordOption.SetMasked(true);
        base.GetOutputWriter().Add(passwordOption);

        // This explicitly calls the base class's AddDefaultOptions; this class's own
        // AddDefaultOptions, which writes result output, is the one OnExecute calls.
        base.AddDefaultOptions();

        base.GetOutputWriter().SetRequiredList(false);
        base.InitializeCommand();
    }

    protected override string GetCommandName()
    {
        return Resources.strAddNetworkCredentialsCommandHelp;
    }

    protected override void OnExecute()
    {
        try
        {
            // Leading and trailing backslashes are stripped before the StringTable prefix is
            // prepended, so `\\srv\data\` and `srv\data` both end as the prefix followed by
            // `srv\data`, which keeps the match below consistent.
            sharePathOption.SetValue(sharePathOption.Value.Trim('\\'));
            sharePathOption.SetValue(StringTable.CachedString511() + sharePathOption.Value);

            var item = new NetworkCredentialsSettings {Share = sharePathOption.Value, Login = loginOption.Value, Password = passwordOption.Value};
            ShareEdit.Share.Login = loginOption.Value;

            bool isUnique = false;
            int i = 0;
            // Finds the first stored share whose path matches case-insensitively; i ends as that
            // entry's index, or as the list count when none matches.
            foreach (var n in EngineSettings.Instance.NetworkShares)
            {
                if (n.Share.Equals(item.Share, StringComparison.OrdinalIgnoreCase))
                {
                    isUnique = true;
                    break;
                }

                i++;
            }

            if (isUnique)
            {
                // Replacing at the found index keeps the entry's position and avoids a second
                // entry for the same share; only the first match is replaced.
                EngineSettings.Instance.NetworkShares[i] = item;
                WriteFormatted(Resources.strfAddNetworkCredentials_Credentials_replased, item.Share);
                ShareEdit.Info = Resources.strfAddNetworkCredentials_Credentials_replased;
            }
            else
            {
                EngineSettings.Instance.NetworkShares.Add(item);
                WriteFormatted(Resources.strfAddNetworkCredentials_Credentials_added, item.Share);
                ShareEdit.Info = Resources.strfAddNetworkCredentials_Credentials_added;
            }

            ShareEdit.Share.Share = item.Share;

            EngineSettings.Save(false);
            // Structured output is written only on success; the catch path logs the error and
            // flushes without producing it.
            AddDefaultOptions();
        }
        catch (Exception exception)
        {
            MessageLog.WriteError(exception.Message);
            CommandBase.FlushOutput();
        }
    }

    protected override bool CanExecute()
    {
        // Checks run in the order share, login, password; the first missing or empty value logs
        // its own error and stops, and the base checks run only when all three are present.
        if (!sharePathOption.IsSpecified() || string.IsNullOrEmpty(sharePathOption.Value))
        {
            MessageLog.WriteError(Resources.strAddNetworkCredentials_Argument_Validation_name);
            return false;
        }

        if (!loginOption.IsSpecified() || string.IsNullOrEmpty(loginOption.Value))
        {
            MessageLog.WriteError(Resources.strAddNetworkCredentials_Argument_Validation_login);
            return false;
        }

        if (!passwordOption.IsSpecified() || string.IsNullOrEmpty(passwordOption.Value))
        {
            MessageLog.WriteError(Resources.strAddNetworkCredentials_Argument_Validation_password);
            return false;
        }

         return base.CanExecute();
    }

    public void AddDefaultOptions()
    {
        if (CommandContext.IsStructuredOutput)
        {
            ShareEdit.Result = GetResultMessage();
            ShareEdit.Errors = CommandContext.ErrorOutput.Errors;
            ShareEdit.Warnings = CommandContext.ErrorOutput.Warnings;

            CommandContext.OutputText = OutputFormatter<NetWorkShareEdit>.GetString(ShareEdit, CommandContext.IsJsonFormat);

            CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
            CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
            ShareEdit.Clear();
        }
    }

    #endregion
}
