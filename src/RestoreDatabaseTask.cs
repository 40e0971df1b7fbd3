/*
 * Builds a database restore plan from command options and saves it. InitializeCommand registers
 * the connection, path, overwrite, database-name, encryption-password and schedule options before
 * the common ones. CanExecute checks the account target, point in time and names, then fills
 * restoreDatabases. OnExecute creates a fresh RestoreDatabasePlan and has BuildPlan copy the
 * account, that list and each given option into it. BuildPlan reads the list CanExecute fills, so
 * CanExecute must run first or the plan gets a null list.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using TorbeRo.Backup.Engine.Plan;

public class RestoreDatabaseTask : RestoreCommandBase
{

    private CommandOption destinationInstanceOption;
    private CommandOption secureConnectionOption;
    private CommandOption windowsAuthenticationOption;
    private CommandOption userNameOption;
    private CommandOption passwordOption;
    private CommandOption dataPathOption;
    private CommandOption logPathOption;
    private CommandOption fileMaskOption;
    private CommandOption overwriteOption;
    private CommandOption closeConnectionOption;
    private CommandOption instanceNameOption;
    private CommandOption databaseNameOption;
    private CommandOption newDatabaseNameOption;

    /// <summary>
    /// Holds one entry built by CreateRestoreDatabases during CanExecute, and BuildPlan hands it to
    /// the plan as DatabaseRestores.
    /// </summary>
    protected List<RestoreDatabase> restoreDatabases;

    /// <summary>
    /// Creates the account option.
    /// </summary>
    /// <returns></returns>
    public CommandOption CreateCommandWord()
    {
        // The description ends with a newline, unlike the descriptions of the other options.
        CommandWord = new CommandOption(StringTable.oQ(), StringTable.oq() + Environment.NewLine);
        return CommandWord;
    }
    /// <summary>
    /// Gets the description of the plan.
    /// </summary>
    /// <returns>The description of the plan.</returns>
    protected override string GetCommandName()
    {
        // Two text blocks separated by a blank line, each followed by a newline.
        return StringTable.oR() + Environment.NewLine +
                Environment.NewLine +
                StringTable.or() + Environment.NewLine;
    }
    /// <summary>
    /// Fill data in plan
    /// </summary>
    protected override void OnExecute()
    {
        // BuildPlan casts Plan back to RestoreDatabasePlan, so the type created here must match
        // that cast.
        Plan = new RestoreDatabasePlan();
        try
        {
            // A false result or an exception returns before SavePlan, so a half-filled plan is
            // never stored; output is flushed so any logged messages appear.
            if (!BuildPlan())
            {
                CommandBase.FlushOutput();
                return;
            }
        }
        catch (Exception ex)
        {
            MessageLog.WriteError(ex.Message, new string[0]);
            CommandBase.FlushOutput();
            return;
        }
        PlanManager.SavePlan((RestoreDatabasePlan)Plan, true);
        WriteMessage(StringTable.oS());
    }
    /// <summary>
    /// Does the creation.
    /// </summary>
    public bool BuildPlan()
    {
        // The third argument tells the lookup whether an account was already set; a null result
        // stops the build.
        TargetAccount = FindAccountByNameOrId(AccountNameOption, AccountIdOption, TargetAccount != null);
        if (TargetAccount == null)
        {
            return false;
        }

        RestoreDatabasePlan helper = (RestoreDatabasePlan)Plan;
        // Links the plan to the resolved account by its ID.
        helper.ConnectionID = TargetAccount.ID;
        helper.DatabaseRestores = restoreDatabases;

        // After the shared restore options are applied, each option below writes to the plan only
        // when it was given, otherwise the plan keeps its existing value.
        ApplyRestorePlanOptions();
        if (destinationInstanceOption.IsSpecified())
            helper.DestinationInstanceName = destinationInstanceOption.GetValue();
        if (passwordOption.IsSpecified())
            helper.Password = passwordOption.GetValue();
        if (userNameOption.IsSpecified())
            helper.UserName = userNameOption.GetValue();
        if (secureConnectionOption.IsSpecified())
            helper.SecureConnection = secureConnectionOption.GetBoolValue();
        if (windowsAuthenticationOption.IsSpecified())
            helper.WindowsAuthentication = windowsAuthenticationOption.GetBoolValue();
        if (dataPathOption.IsSpecified())
            helper.DataPath = dataPathOption.GetValue();
        if (logPathOption.IsSpecified())
            helper.LogPath = logPathOption.GetValue();

        // File mask is the only option here with a fallback, so the plan gets a mask even when
        // none is given.
        if (fileMaskOption.IsSpecified())
            helper.FileMask = fileMaskOption.GetValue();
        else
            helper.FileMask = StringTable.os();

        if (overwriteOption.IsSpecified())
            helper.Overwrite = overwriteOption.GetBoolValue();
        if (closeConnectionOption.IsSpecified())
            helper.CloseConnection = closeConnectionOption.GetBoolValue();

        // A schedule that cannot be applied makes BuildPlan return false, and OnExecute then skips
        // saving.
        ApplyDecryptionPassword();
        if (!ApplyScheduleSettings())
            return false;
        return true;
    }
    /// <summary>
    /// Add options
    /// </summary>
    protected override void InitializeCommand()
    {
        AddPlanOptions();
        // Options are created from a name and description; boolean ones take a third argument
        // shared as StringTable.BX(), and each is added to the output writer after creation.
        destinationInstanceOption = new CommandOption(StringTable.Dz(), StringTable.oT());
        GetOutputWriter().Add(destinationInstanceOption);

        secureConnectionOption = new CommandOption(StringTable.da(), StringTable.dB(), StringTable.BX());
        GetOutputWriter().Add(secureConnectionOption);
        windowsAuthenticationOption = new CommandOption(StringTable.A(), StringTable.ot(), StringTable.BX());
        GetOutputWriter().Add(windowsAuthenticationOption);

        userNameOption = new CommandOption(StringTable.dC(), StringTable.oU());
        GetOutputWriter().Add(userNameOption);
        passwordOption = new CommandOption(StringTable.ah(), StringTable.ou());
        GetOutputWriter().Add(passwordOption);

        dataPathOption = new CommandOption(StringTable.oV(), StringTable.ov());
        GetOutputWriter().Add(dataPathOption);
        logPathOption = new CommandOption(StringTable.oW(), StringTable.ow());
        GetOutputWriter().Add(logPathOption);
        fileMaskOption = new CommandOption(StringTable.oX(), StringTable.ox(), StringTable.oY());
        GetOutputWriter().Add(fileMaskOption);
        overwriteOption = new CommandOption(StringTable.oy(), StringTable.oZ(), StringTable.BX());
        GetOutputWriter().Add(overwriteOption);
        closeConnectionOption = new CommandOption(StringTable.oz(), StringTable.PA(), StringTable.BX());
        GetOutputWriter().Add(closeConnectionOption);

        instanceNameOption = new CommandOption(StringTable.Pa(), StringTable.PB());
        GetOutputWriter().Add(instanceNameOption);
        databaseNameOption = new CommandOption(StringTable.Pb(), StringTable.PC());
        GetOutputWriter().Add(databaseNameOption);
        newDatabaseNameOption = new CommandOption(StringTable.Pc(), StringTable.PD());
        GetOutputWriter().Add(newDatabaseNameOption);

        PlanFactory planFactory = new PlanFactory();
        // The encryption password option comes from the restore plan template and is marked as
        // masked.
        EncryptionPasswordOption = planFactory.GetPlanTemplate(PlanFactory.PlanKind.Restore);
        (EncryptionPasswordOption).SetMasked(true);
        GetOutputWriter().Add(EncryptionPasswordOption);

        AddRestorePlanOptions();
        // The schedule setting fields are filled through out parameters, which is why they are
        // passed here rather than created one by one.
        AddReportSettings(out ScheduleTypeSetting,
            out DailyTimeSetting,
            out DayOfMonthSetting,
            out WeekDaysSetting,
            out WeekNumberSetting,
            out DailyFromSetting,
            out DailyTillSetting,
            out DailyRecurrenceSetting,
            out DailyPeriodSetting,
            out RepeatEverySetting,
            out OnceDateSetting, StringTable.m());
        // Common options are added last, after every restore option.
        base.InitializeCommand();  //common options
    }
    /// <summary>
    /// Add additional note
    /// </summary>
    protected override void OnBeforeExecute()
    {
        string setting = StringTable.Pd();
        // Adds a note to the output writer before execution.
        GetOutputWriter().GetNotes().Add(new CommandNote(setting, StringTable.PE()));
    }
    /// <summary>
    /// Checks arguments
    /// </summary>
    protected override bool CanExecute()
    {
        // Checks run in order and stop at the first failure: base checks, plan target, point in
        // time, then instance and database names.
        if (!base.CanExecute())
            return false;
        if (!ValidatePlanTarget())
            return false;
        if (!ValidatePointInTime())
            return false;

        // An option that is given but empty is rejected the same way as a missing one.
        if (!instanceNameOption.IsSpecified() || string.IsNullOrEmpty(instanceNameOption.GetValue()))
        {
            MessageLog.WriteError(StringTable.Pe(), new string[0]);
            return false;
        }
        if (!databaseNameOption.IsSpecified() || string.IsNullOrEmpty(databaseNameOption.GetValue()))
        {
            MessageLog.WriteError(StringTable.PF(), new string[0]);
            return false;
        }
        if (!newDatabaseNameOption.IsSpecified() || string.IsNullOrEmpty(newDatabaseNameOption.GetValue()))
        {
            // With no new name, the field is pointed at the database name option, so the restored
            // database keeps its name; for example, database Sales with no new name gives
            // NewDatabaseName Sales.
            newDatabaseNameOption = databaseNameOption;
        }
        // Built only after every check has passed, so the names read inside are known to be
        // non-empty.
        restoreDatabases = CreateRestoreDatabases();
        return true;
    }

    /// <summary>
    /// Fill databases
    /// </summary>
    private List<RestoreDatabase> CreateRestoreDatabases()
    {
        // Each run restores exactly one database, so the list always has a single entry.
        List<RestoreDatabase> rdbList = new List<RestoreDatabase>();
        var rdb = new RestoreDatabase();
        rdb.DatabaseName = databaseNameOption.GetValue();
        rdb.InstanceName = instanceNameOption.GetValue();
        rdb.NewDatabaseName = newDatabaseNameOption.GetValue();
        rdbList.Add(rdb);
        return rdbList;
    }
}
