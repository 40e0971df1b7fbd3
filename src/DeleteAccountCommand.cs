using System;
using System.Linq;

using App.Resources;

using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.PlanHistory;

/// <summary>
/// Database maintenance command
/// </summary>
public class DatabaseCommand : CommandBase
{
    CommandOption shrinkValue;

    /// <returns></returns>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(Localization.StringTable.DatabaseCommandName(), Resources.DatabaseSectionDescription + Environment.NewLine);
        return CommandWord;
    }

    /// <summary>
    /// Log database messages
    /// </summary>
    public void HandleDatabaseMessage(object sender, DatabaseEventArgs e)
    {
        WriteMessage(e.Message);
    }

    /// <summary>
    /// initialize command line parameters
    /// </summary>
    protected override void OnBeforeExecute()
    {
        // The shrink option is registered here, before base.OnBeforeExecute, and not in
        // InitializeCommand.
        shrinkValue = new CommandOption(Localization.StringTable.ShrinkOptionName(), Resources.ShrinkParameterDescription);
        base.GetOutputWriter().Add(shrinkValue);
        base.OnBeforeExecute();
    }

    /// <summary>
    /// Command help text
    /// </summary>
    protected override string GetCommandName()
    {
        return Resources.DatabaseCommandsHelp;
    }

    /// <summary>
    /// Shrink the database if requested
    /// </summary>
    protected override void OnExecute()
    {
        // Without the shrink option the command does nothing.
        if (shrinkValue.IsSpecified())
        {
            // Progress messages from the shrink are passed through HandleDatabaseMessage to the
            // console.
            SqliteDatabaseAccessor.BaseDatabaseUtil.ShrinkDatabase(HandleDatabaseMessage);
        }
    }
}


/// <summary>
/// Delete management console commands
/// </summary>
public class DeleteAccountCommand : CommandBase
{
    /// <summary>
    /// Get usage string of the parameter
    /// Parameter = Delete account
    /// </summary>        
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(Localization.StringTable.DeleteAccountCommandName(), Resources.DeleteAccount_GetParameter_Delete_account_command + Environment.NewLine);
        return CommandWord;
    }

    /// <summary>
    /// Add needed argument to the command line class
    /// </summary>
    protected override void OnBeforeExecute()
    {
        var factory = new PlanFactory();
        // The account option comes from the Verify plan template, and its value is matched against
        // account display names.
        AccountNameOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Verify);
        base.GetOutputWriter().Add(AccountNameOption);
        base.GetOutputWriter().SetRequiredList(false);
        base.OnBeforeExecute();
    }

    /// <summary>
    /// Help text
    /// </summary>
    protected override string GetCommandName()
    {
        return Resources.strDeleteAccountCommandHelp;
    }

    /// <summary>
    /// Validate the command line arguments
    /// </summary>
    /// <returns></returns>
    protected override bool CanExecute()
    {
        if (!AccountNameOption.IsSpecified())
        {
            MessageLog.WriteError(Localization.StringTable.AccountRequiredMessage(), new string[0]);
            return false;
        }
        return base.CanExecute();
    }

    /// <summary>
    /// Execute command itself
    /// </summary>
    protected override void OnExecute()
    {
        try
        {
            string id = AccountNameOption.Value;
            EngineSettings.Instance.Proxer.ApplyProxy();
            // The match is exact and case-sensitive. If several accounts share a display name,
            // only the first is deleted.
            var account = EngineSettings.Instance.Accounts.FirstOrDefault(t => t.DisplayName.Equals(id));

            if (account == null)
            {
                MessageLog.WriteError(string.Format(Resources.EditAccount_Run_Account_not_found, id), new string[0]);
                CommandBase.FlushOutput();
                return;
            }

            EngineSettings.Instance.DeleteAccount(account);
            WriteMessage(string.Format(Resources.DeleteAccount_Run_Account_is_deleted, id));
        }
        catch (Exception ex)
        {
            MessageLog.WriteError(ex.Message, new string[0]);
        }
        // Settings are saved after a delete or a caught exception. The not-found path returns
        // before reaching this save.
        EngineSettings.Save(false);
    }
}
