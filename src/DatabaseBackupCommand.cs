/*
 * Builds a SQL database backup plan from command-line options, saves it and reports the result.
 * DatabaseBackupCommand registers its options in InitializeCommand. OnExecute then either copies
 * an existing plan named by PlanReference or starts a new one, resolves the target account and
 * calls ApplyPlanSettings to copy the supplied options onto the plan. ApplyPlanSettings fills in
 * connection and database fields, storage, the full, differential and log schedules, retention and
 * actions. After saving, WritePlanOutput from BackupPlanHolder emits a structured result. The
 * inherited Plan property is the shared state: it must hold a BackupDatabasePlan before
 * ApplyPlanSettings casts it.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Utils;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Base;
using TorbeRo.Base.CommandLine;
using TorbeRo.Base.Encryption;

// Base class for commands for creating and setting plans
public abstract class BackupPlanHolder : BackupCommandBase
{
	/// <summary>
	/// Casts the inherited Plan, so a non-null Plan of an unrelated type throws
	/// InvalidCastException here.
	/// </summary>
	protected BaseBackupPlan GetPlan()
	{
		return (BaseBackupPlan) this.Plan;
	}

	protected void SetPlan(BaseBackupPlan plan)
	{
		this.Plan = plan;
	}

    /// <summary>
    /// One output object is reused across calls; WritePlanOutput clears it after each write so the
    /// next write starts empty.
    /// </summary>
    public TorbeRo.Backup.CommandLine.Output.PlanOutputObject planOutput = new TorbeRo.Backup.CommandLine.Output.PlanOutputObject();

    /// <summary>
    /// Does nothing unless structured output is on. Otherwise it gathers the result message, the
    /// errors and warnings from the shared error output, and the plan ID, then formats them as JSON
    /// or as the other format chosen by IsJsonFormat and writes them to standard output.
    /// </summary>
    public void WritePlanOutput(Guid id)
    {
        if (CommandContext.IsStructuredOutput)
        {
            planOutput.Result = this.GetResultMessage();
            // ErrorOutput is assumed to be an OutputObjectBase; any other type makes these casts
            // throw.
            planOutput.Errors = ((OutputObjectBase)CommandContext.ErrorOutput).Errors;
            planOutput.Warnings = ((OutputObjectBase)CommandContext.ErrorOutput).Warnings;
            planOutput.Id = id;

            CommandContext.OutputText = OutputFormatter<TorbeRo.Backup.CommandLine.Output.PlanOutputObject>.GetString(planOutput, CommandContext.IsJsonFormat);
            CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
            CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
            // Clearing after the write keeps errors, warnings and the ID from leaking into a later
            // call.
            planOutput.Clear();
        }
    }
}




// Creation of Backup database plan
public class DatabaseBackupCommand : BackupPlanHolder
{
    //Create backup plan options        
    #region Plan options
    private CommandOption instanceOption;
    /// <summary>
    /// Connection and database-selection options, read only by ApplyPlanSettings.
    /// </summary>
    private CommandOption passwordOptions;
    private CommandOption userOption;
    private CommandOption useSecuredConnectionOption;
    private CommandOption useWindowsAuthenticationOption;
    private CommandOption databasesSelectionTypeOption;
    private CommandOption databasesOption;
    private CommandOption copyOnlyOption;
    private CommandOption verifyOption;

    /// <summary>
    /// Differential schedule options, filled by AddReportSettings in InitializeCommand and passed
    /// to ApplySchedule for ScheduleDiff.
    /// </summary>
    private CommandOption diffFrequencyModeOption;
    private CommandOption diffStartDateOption;
    private CommandOption diffIntervalOption;
    private CommandOption diffDaysInWeekOption;
    private CommandOption diffRunMissedScheduleOption;
    private CommandOption diffRepeatEveryOption;
    private CommandOption diffFixedTimesOption;
    private CommandOption diffRetryCountOption;
    private CommandOption diffRetryIntervalOption;
    private CommandOption diffConfirmDelayTimerOption;
    private CommandOption diffLimitToAvailableStorageOption;

    /// <summary>
    /// Transaction log schedule options, filled and consumed the same way for ScheduleTLog.
    /// </summary>
    private CommandOption tLogFrequencyModeOption;
    private CommandOption tLogStartDateOption;
    private CommandOption tLogIntervalOption;
    private CommandOption tLogDaysInWeekOption;
    private CommandOption tLogRunMissedScheduleOption;
    private CommandOption tLogRepeatEveryOption;
    private CommandOption tLogFixedTimesOption;
    private CommandOption tLogRetryCountOption;
    private CommandOption tLogRetryIntervalOption;
    private CommandOption tLogConfirmDelayTimerOption;
    private CommandOption tLogLimitToAvailableStorageOption;
    #endregion


    public DatabaseBackupCommand()
    {
        // ApplyPlanSettings binds the plan's ConnectionID only when IsCreateMode() holds.
        this.Mode = PlanSettingsBase.PlanMode.Create;
    }

    public CommandOption CreateCommandWord()
    {
        // Stored in CommandWord as well as returned, so the base class and the caller share the
        // same option instance.
        this.CommandWord = new CommandOption(StringTable.CreateOptions(), StringTable.CreateOptionsDescription());
        return this.CommandWord;
    }

    protected override string GetCommandName()
    {
        // Help text is the description, a blank line, then the remarks, ending with a newline.
        return StringTable.SqlSetDescription() + System.Environment.NewLine + System.Environment.NewLine +
               StringTable.SetPlanRemarks() + System.Environment.NewLine;
    }

	protected override void OnExecute()
	{
		// With a plan reference, the new plan starts as a copy of an existing one, and options
		// given on the command line override its values.
		if (this.PlanReference.HasValue())
		{
			BasePlan copyPlan = PlanManager.FindPlan(this.PlanReference.Value);

			if (copyPlan == null)
			{
				// An unknown reference logs an error, flushes output and stops without saving
				// anything.
				MessageLog.WriteError(StringTable.PlanNotFoundById(), new string[] { this.PlanReference.Value });
				CommandBase.FlushOutput();

				return;
			}

			// Only database backup plans can serve as the source of a copy.
			if (!(copyPlan is BackupDatabasePlan))
			{
				MessageLog.WriteError(StringTable.UnexpectedPlanType(), new string[0]);
				CommandBase.FlushOutput();

				return;
			}

			// Settings are applied to the copy; the source plan object itself is not modified
			// here.
			this.Plan = (BackupDatabasePlan)copyPlan.CreatePlanCopy();

			this.TargetAccount = copyPlan.GetActualConnection();
		}
		else
		{
			// A fresh plan starts with encryption turned off; ApplyEncryptionAndStorageSettings
			// may change this later.
			base.SetPlan(new BackupDatabasePlan());
            base.GetPlan().EncryptionAlgorithm = EncryptionAlgorithm.None;
		}

		// The account chosen by name or ID options is assigned in both branches. A null result
		// ends execution before any settings are applied.
		this.TargetAccount = this.FindAccountByNameOrId(this.AccountNameOption, this.AccountIdOption, false);

		if (this.TargetAccount == null)
		{
			CommandBase.FlushOutput();
			return;
		}

        try
        {
            // A false result means a schedule could not be applied; the plan is left unsaved.
            if (!this.ApplyPlanSettings())
            {
                CommandBase.FlushOutput();
                return;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from applying settings, such as Enum.Parse rejecting a selection type,
            // are reported by their message only, and the plan is not saved.
            MessageLog.WriteError(ex.Message, new string[0]);
            CommandBase.FlushOutput();
            return;
        }

		PlanManager.SavePlan((BackupDatabasePlan)this.Plan, true);

		this.WriteMessage(StringTable.PlanHasBeenCreated());

        // Reports the ID of the plan that was just saved.
        WritePlanOutput(this.Plan.ID);
    }

	protected override bool CanExecute()
	{
		// Checks run in order and the first failure stops them: plan target, storage class
		// options, then the base checks.
		if (!ValidatePlanTarget())
		{
			return false;
		}

		if (!this.ValidateStorageClassOptions())
		{
			return false;
		}

		return base.CanExecute();
	}

	/// <summary>
	/// Each option overrides the plan only when it was supplied, so a copied plan keeps its source
	/// values for the rest. Returns false on the first schedule that fails.
	/// </summary>
	protected virtual bool ApplyPlanSettings()
	{
		BackupDatabasePlan sqlPlan = (BackupDatabasePlan)this.Plan;

	    if (IsCreateMode())
	    {
	        // The connection is bound only in create mode; in any other mode the plan keeps its
	        // existing ConnectionID.
	        sqlPlan.ConnectionID = this.TargetAccount.ID;
	    }
        
        if (this.ActiveSetting.HasValue())
        {
	        sqlPlan.Name = this.ActiveSetting.Value;
        }

		if (this.instanceOption.HasValue())
		{
	        sqlPlan.InstanceName = this.instanceOption.Value;
		}

		if (this.passwordOptions.HasValue())
		{
	        sqlPlan.Password = this.passwordOptions.Value;
		}

		if (this.userOption.HasValue())
		{
	        sqlPlan.UserName = this.userOption.Value;
		}

		if (this.useSecuredConnectionOption.HasValue())
		{
	        sqlPlan.SecureConnection = this.useSecuredConnectionOption.IsEnabled();
		}

		if (this.useWindowsAuthenticationOption.HasValue())
		{
	        sqlPlan.WindowsAuthentication = this.useWindowsAuthenticationOption.IsEnabled();
		}
        
        if (this.databasesSelectionTypeOption.HasValue())
        {
	        // Enum.Parse here is case-sensitive and accepts an enum name or a number. For example,
	        // "UserSelected" parses, while an unknown name throws ArgumentException, which
	        // OnExecute catches.
	        sqlPlan.DatabaseSelectionType = (DatabaseSelectionType)Enum.Parse(typeof(DatabaseSelectionType), this.databasesSelectionTypeOption.Value);
        }

	    if (this.databasesOption.HasValue())
	    {
            // Supplying the databases option always replaces the list. Names are added only when
            // the selection type is UserSelected, so with any other type the list ends up empty.
            // The selection type is applied just above, so a type given in the same command takes
            // effect first.
            sqlPlan.Databases = new List<string>();

            if (sqlPlan.DatabaseSelectionType == DatabaseSelectionType.UserSelected)
            {
	            sqlPlan.Databases.AddRange(this.databasesOption.GetValues());
            }
	    }

	    if (this.copyOnlyOption.HasValue())
	    {
	        sqlPlan.CopyOnly = copyOnlyOption.IsEnabled();
	    }

	    if (this.verifyOption.HasValue())
	    {
	        sqlPlan.Verify = verifyOption.IsEnabled();
	    }

		// Encryption and storage are applied before the schedules, and their result does not stop
		// the command.
		this.ApplyEncryptionAndStorageSettings();

		// Applies the full schedule, whose Enabled state the two checks below rely on.
		if (!ApplyScheduleSettings())
		{
			return false;
		}

		if (!this.ApplySchedule(sqlPlan.ScheduleDiff, this.diffFrequencyModeOption, this.diffStartDateOption, this.diffIntervalOption, 
                              this.diffDaysInWeekOption, this.diffRunMissedScheduleOption, this.diffRepeatEveryOption,
			                  this.diffFixedTimesOption, this.diffRetryCountOption, this.diffRetryIntervalOption, 
                              this.diffConfirmDelayTimerOption, this.diffLimitToAvailableStorageOption))
		{
			return false;
		}

        //Disable diff schedule if the full one was disabled too
        if (!((BackupDatabasePlan)this.Plan).Schedule.Enabled && ((BackupDatabasePlan)this.Plan).ScheduleDiff.Enabled)
        {
            ((BackupDatabasePlan) this.Plan).ScheduleDiff.Enabled = false;
			// Logged as an error, yet processing continues and the plan is still saved with the
			// differential schedule turned off.
			MessageLog.WriteError(StringTable.DifferentialScheduleDisabled(), new string[0]);
        }

        if (!this.ApplySchedule(sqlPlan.ScheduleTLog, this.tLogFrequencyModeOption, this.tLogStartDateOption, this.tLogIntervalOption,
			                  this.tLogDaysInWeekOption, this.tLogRunMissedScheduleOption, this.tLogRepeatEveryOption,
			                  this.tLogFixedTimesOption, this.tLogRetryCountOption, this.tLogRetryIntervalOption, 
                              this.tLogConfirmDelayTimerOption, this.tLogLimitToAvailableStorageOption))
		{
			return false;
		}

        //Disable tlog schedule if the full one was disabled too
        if (!((BackupDatabasePlan)this.Plan).Schedule.Enabled && ((BackupDatabasePlan)this.Plan).ScheduleTLog.Enabled)
        {
            ((BackupDatabasePlan) this.Plan).ScheduleTLog.Enabled = false;
			// Same as for the differential schedule: the log schedule is forced off, but the
			// command goes on.
			MessageLog.WriteError(StringTable.TLogScheduleDisabled(), new string[0]);
        }

		this.ApplyRetentionSettings();

		this.ApplyActionSettings();

		// Echoes each enabled schedule, full, differential and log, so the user sees the result
		// after the forced turn-offs above.
		if (sqlPlan.Schedule.Enabled)
		{
			this.WriteFormatted(StringTable.FullSchedulingTemplate(),
		                        new object[] { sqlPlan.Schedule });
		}

		if (sqlPlan.ScheduleDiff.Enabled)
		{
			this.WriteFormatted(StringTable.DifferentialSchedulingTemplate(),
		                        new object[] { sqlPlan.ScheduleDiff });
		}

		if (sqlPlan.ScheduleTLog.Enabled)
		{
			this.WriteFormatted(StringTable.TLogSchedulingTemplate(),
		                        new object[] { sqlPlan.ScheduleTLog });
		}

        if (this.PlanTagOption.HasValue())
        {
			sqlPlan.Tag = this.PlanTagOption.Value;
        }

		return true;
	}
    
    protected override void InitializeCommand()
    {
        // Option order here sets the order they are registered with the output writer: plan
        // options, backup plan options, connection and database options, default options, then the
        // two schedule sets.
        AddPlanOptions();

        this.AddBackupPlanOptions();

        //instance
        this.instanceOption = new CommandOption(StringTable.InstanceOption(), StringTable.InstanceOptionDescription());
		GetOutputWriter().Add(this.instanceOption);

        //use secured connection
        this.useSecuredConnectionOption = new CommandOption(StringTable.UseSecuredConnectionOption(), StringTable.UseSecuredConnectionOptionDescription(), StringTable.SwitchArgument());
		GetOutputWriter().Add(this.useSecuredConnectionOption);

		//use windows authentication
		this.useWindowsAuthenticationOption = new CommandOption(StringTable.UseWindowsAuthenticationOption(),
		                                                        StringTable.UseWindowsAuthenticationOptionDescription(), StringTable.SwitchArgument());
		GetOutputWriter().Add(this.useWindowsAuthenticationOption);

        //user
        this.userOption = new CommandOption(StringTable.UserOption(), StringTable.UserOptionDescription());
		GetOutputWriter().Add(this.userOption);

        //password
        this.passwordOptions = new CommandOption(StringTable.PasswordOption(), StringTable.PasswordOptionDescription());
        // Masking keeps the password value from being shown as typed.
        this.passwordOptions.SetMasked(true);
		GetOutputWriter().Add(this.passwordOptions);

        //databases selection type
        this.databasesSelectionTypeOption = new CommandOption(StringTable.DatabasesSelectionTypeOption(), StringTable.DatabasesSelectionTypeOptionDescription(), StringTable.SelectionTypeArgument());
		GetOutputWriter().Add(this.databasesSelectionTypeOption);

        //databases
		this.databasesOption = new CommandOption(StringTable.DatabasesOption(), StringTable.CachedString375());
		GetOutputWriter().Add(this.databasesOption);

		this.copyOnlyOption = new CommandOption(StringTable.CachedString376(), StringTable.CachedString377(), StringTable.SwitchArgument());
		GetOutputWriter().Add(this.copyOnlyOption);

		this.verifyOption = new CommandOption(StringTable.CachedString378(), StringTable.CachedString379(), StringTable.SwitchArgument());
		GetOutputWriter().Add(this.verifyOption);

        // Each AddReportSettings call below fills eleven fields through out parameters, in an
        // order that differs from the field declarations and must match that method's parameter
        // order.
        AddDefaultOptions();

        //schedule diff
        this.AddReportSettings(out this.diffFrequencyModeOption, out this.diffStartDateOption, out this.diffRetryIntervalOption,
                               out this.diffFixedTimesOption, out this.diffRetryCountOption, out this.diffRunMissedScheduleOption,
                               out this.diffRepeatEveryOption, out this.diffIntervalOption, out this.diffDaysInWeekOption,
                               out this.diffConfirmDelayTimerOption, out this.diffLimitToAvailableStorageOption,
                               StringTable.CachedString380());

        //schedule tlog
        this.AddReportSettings(out this.tLogFrequencyModeOption, out this.tLogStartDateOption, out this.tLogRetryIntervalOption,
                               out this.tLogFixedTimesOption, out this.tLogRetryCountOption, out this.tLogRunMissedScheduleOption,
                               out this.tLogRepeatEveryOption, out this.tLogIntervalOption, out this.tLogDaysInWeekOption,
                               out this.tLogConfirmDelayTimerOption, out this.tLogLimitToAvailableStorageOption,
                               StringTable.CachedString381());

        // The base initialization runs last, after all of this command's options exist.
        base.InitializeCommand();
    }

    protected override void OnBeforeExecute()
    {
        string noteTitle = StringTable.CachedString382();
        // Adds a note to the output writer's notes just before the command runs.
        GetOutputWriter().GetNotes().Add(new CommandNote(noteTitle, StringTable.CachedString383()));
    }
}
