/*
 * Edits an existing disk-image backup plan from command-line options and then starts it.
 * InitializeCommand registers one extra option, and CanExecute requires exactly one plan
 * identifier. OnExecute looks the plan up by ID or name, passes it to EditPlan, and then saves and
 * runs it. EditPlan applies the name, tag, account, encryption and storage, both schedules,
 * retention and notifications, and ends by printing the schedules that are enabled. An error, or a
 * false result during lookup or editing, flushes output and returns before the plan is saved or
 * run.
 */
using System;
using App.Resources;
using TorbeRo.Backup.CommandLine;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine.Plan;

public class BackupDiskImageCommand : CreateImagePlanCommand
{
    public BackupDiskImageCommand()
    {
        // Fixes the plan mode to Windows for this command.
        Mode = PlanSettingsBase.PlanMode.Windows;
    }

    /// <summary>
    /// Declared with new, so this version runs only when called through this type; the option is
    /// stored in CommandWord and also returned.
    /// </summary>
    public new CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(
            ConstParameter_Strings.strEncryptionFileparameterName,
            Resources.BackupEncryptionParameterDescription);

        return CommandWord;
    }

    protected override void OnBeforeExecute()
    {
        // Help notes for two options whose default is true.
        GetOutputWriter().GetNotes().Add(new CommandNote(ConstParameter_Strings.strUseVssparameterName,
            "Use Windows Volume Shadow Copy service while doing backup ('true' by default)"));
        GetOutputWriter().GetNotes().Add(new CommandNote(ConstParameter_Strings.strExcludedetachedparameterName,
            "Exclude detached volumes ('true' by default)"));
    }

    protected override string GetCommandName()
    {
        // Help text is the command help, a blank line, then the notes.
        return Resources.BackupDiskImageCommandHelp + Environment.NewLine + Environment.NewLine + Resources.BackupDiskimageCommandNotes + Environment.NewLine;
    }

    protected override void OnExecute()
    {
        // Takes the first BackupDiskImagePlan that matches; plans of other types are skipped even
        // when their name or ID matches. An ID given in ConnectionSetting is used instead of the
        // case-insensitive name in ActiveSetting, and CanExecute makes sure only one of them is
        // given.
        foreach (BasePlan t in PlanManager.GetPlans())
        {
            if (t is BackupDiskImagePlan)
            {
                if (ConnectionSetting.IsSpecified())
                {
                    // A malformed ID matches no plan, so it is reported as not found below.
                    Guid id;
                    if (Guid.TryParse(ConnectionSetting.GetValue(), out id) && t.ID.Equals(id))
                    {
                        Plan = (BackupDiskImagePlan) t;
                        break;
                    }
                }
                else if (t.Name.Equals(ActiveSetting.GetValue(), StringComparison.InvariantCultureIgnoreCase))
                {
                    Plan = (BackupDiskImagePlan)t;
                    break;
                }
            }
        }

        if (Plan == null)
        {
            // The error names whichever identifier was used for the search.
            MessageLog.WriteError(Resources.strErrorPlanNotFound, new[] { ConnectionSetting.IsSpecified() ? ConnectionSetting.GetValue() : ActiveSetting.GetValue() });
            FlushOutput();
            return;
        }

        try
        {
            // Editing failures, whether reported or thrown, end the command before SetPlan, so the
            // plan is neither saved nor run.
            if (!EditPlan())
            {
                FlushOutput();
                return;
            }
        }
        catch (Exception ex)
        {
            MessageLog.WriteError(ex.Message, new string[0]);
            FlushOutput();
            return;
        }

        // Saves the edited plan before starting the job, so the run uses the new settings.
        PlanManager.SetPlan(Plan, true);
        PlanManager.RunJob(Plan, false);
        WritePlanOutput(Plan.ID);
        WriteMessage(Resources.strBackupDiskimagePlanStarted);
    }

    bool EditPlan()
    {
        var curPlan = (BackupDiskImagePlan)Plan;

        // Results of the Apply* steps are AND-ed, so later steps still run after one fails. For
        // example, a failing retention step still lets notifications be applied, but EditPlan then
        // returns false and OnExecute does not save the plan.
        var succeeded = true;

        if (CredentialSetting.IsSpecified())
        {
            Plan.Name = CredentialSetting.GetValue();

            WriteMessage(string.Format(Resources.strSetPlanNameSatement, Plan.Name));
        }

        if (PlanTagOption.IsSpecified())
        {
            Plan.Tag = PlanTagOption.GetValue();

            WriteMessage(string.Format(Resources.strSetPlanTagStatement, Plan.Tag));
        }

        TargetAccount = FindAccountByNameOrId(AccountNameOption, AccountIdOption, true);

        if (TargetAccount != null)
        {
            Plan.ConnectionID = TargetAccount.ID;

            WriteMessage(string.Format(Resources.strSetConnectionIDStatement, Plan.ConnectionID));
        }

        succeeded &= ApplyEncryptionAndStorageSettings();

        // Each of these two options only switches a schedule off; the schedule steps below run
        // afterwards.
        if (SourceSetting.IsSpecified())
        {
            ((BasePlan)curPlan).Schedule.Enabled = false;

            WriteMessage(Resources.strSucceedBackupDisablingSchedule);
        }

        if (SourceFolderSetting.IsSpecified())
        {
            curPlan.ForceFullSchedule.Enabled = false;

            WriteMessage(Resources.strSucceedBackupDisablingSchedule);
        }

        // Unlike the steps combined into succeeded, a schedule failure returns at once and skips
        // retention, notifications and the summary.
        if (!ApplyScheduleSettings())
        {
            return false;
        }

        // Applies the force-full schedule from its own set of period, interval, recurrence,
        // start-time and cancel fields.
        if(!ApplySchedule(curPlan.ForceFullSchedule,
                            _cbPeriodFullTypes, _cbSubPeriodPartFullTypes, _cbSubPeriodFullTypes, _cbDayOfWeekFullTypes, _cbDayOfMonthFullTypes, 
                               _ipIntervalPartFull, _ipIntervalFull, _ipRecurrencyFull,
                               _tbStartTimePartFull, _tbStartTimeFull,
                               _cbCancelScheduledBackupFullTypes
            ))
        {
            return false;
        }
        
        succeeded &= ApplyRetentionSettings();
        succeeded &= ApplyNotificationSettings();
        succeeded &= ApplyEncryptionAndStorageSettings();

        if (((BasePlan)curPlan).Schedule.Enabled)
            WriteFormatted(Resources.strBackupPlanScheduleAdvanceSummaryFormat, new object[] { ((BasePlan)curPlan).Schedule });

        // Which format string is used depends on UseDifferentialUpload.
        if (curPlan.ForceFullSchedule.Enabled)
            WriteFormatted(!curPlan.UseDifferentialUpload ? StringTable.CachedString440() : StringTable.CachedString439(), new object[] { curPlan.ForceFullSchedule });

        return succeeded;
    }

    protected override bool CanExecute()
    {
        // Exactly one of the two identifiers must be given; giving both or neither is an error,
        // and the base checks do not run.
        if (ActiveSetting.IsSpecified() && ConnectionSetting.IsSpecified())
        {
            MessageLog.WriteError(Resources.strErrorNameAndIdParametersUsedBoth, new string[0]);
            return false;
        }

        if (!ActiveSetting.IsSpecified() && !ConnectionSetting.IsSpecified())
        {
            MessageLog.WriteError(Resources.strErrorNameAndIdParametersNotSet, new string[0]);
            return false;
        }

        return base.CanExecute();
    }

    protected override void InitializeCommand()
    {
        // Base options come first, and the extra option is added to the same output writer
        // afterwards.
        base.InitializeCommand();

        SourceFolderSetting = new CommandOption(ConstParameter_Strings.strDisableFullScheduleParameterName, Resources.BackupPlanBaseDisableFullScheduleParameterDescription, true);
        GetOutputWriter().Add(SourceFolderSetting);
    }
}
