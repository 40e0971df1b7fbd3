using System;
using App.Resources;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.DiskImage.data;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;

/// <summary>
/// Creates an image-based backup plan; BackupDiskImageCommand edits one with the same options.
/// </summary>
public class CreateImagePlanCommand : BackupPlanHolder
{
    protected CommandOption _cbPeriodFullTypes;
    protected CommandOption _cbSubPeriodPartFullTypes;
    protected CommandOption _cbSubPeriodFullTypes;
    protected CommandOption _cbDayOfWeekFullTypes;
    protected CommandOption _cbDayOfMonthFullTypes;
    protected CommandOption _ipIntervalPartFull;
    protected CommandOption _ipIntervalFull;
    protected CommandOption _ipRecurrencyFull;
    protected CommandOption _tbStartTimePartFull;
    protected CommandOption _tbStartTimeFull;
    protected CommandOption _cbCancelScheduledBackupFullTypes;

    public CreateImagePlanCommand()
    {
        Mode = PlanMode.Create;
    }

    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption("createImagePlan", "Create an image-based backup plan");
        return CommandWord;
    }

    protected override void InitializeCommand()
    {
        AddPlanOptions();
        AddBackupPlanOptions();
        AddDefaultOptions();
        // The force-full schedule, as the file plans have it.
        // AddReportSettings hands its options out in another order than ApplySchedule takes them (see
        // PlanCommandBase); these fields follow the order BackupDiskImageCommand passes to ApplySchedule.
        AddReportSettings(out _cbPeriodFullTypes, out _cbSubPeriodPartFullTypes, out _tbStartTimePartFull, out _ipIntervalFull,
            out _ipRecurrencyFull, out _cbDayOfMonthFullTypes, out _ipIntervalPartFull, out _cbSubPeriodFullTypes, out _cbDayOfWeekFullTypes,
            out _tbStartTimeFull, out _cbCancelScheduledBackupFullTypes, StringTable.CachedString248());
        base.InitializeCommand();
    }

    /// <summary>
    /// A name or a plan to copy is needed, and the storage-class options must fit the account.
    /// </summary>
    protected override bool CanExecute()
    {
        if (!ValidatePlanTarget())
        {
            return false;
        }

        if (!ValidateStorageClassOptions())
        {
            return false;
        }

        return base.CanExecute();
    }

    /// <summary>
    /// Starts from a copy of the plan given to copy, or from a new plan of every disk of this machine
    /// with its mounted or system volumes; then applies the options and saves the plan.
    /// </summary>
    protected override void OnExecute()
    {
        BaseConnection copiedAccount = null;
        BackupDiskImagePlan plan = LoadPlan<BackupDiskImagePlan>(ref copiedAccount);
        if (plan == null)
        {
            FlushOutput();
            return;
        }

        if (!PlanReference.IsSpecified())
        {
            plan.EncryptionAlgorithm = TorbeRo.Base.Encryption.EncryptionAlgorithm.None;
            plan.DiskInfo.AddRange(new DiskInfoProvider().GetDisks(null));
            DiskInfoHelper.SelectDefaultVolumes(plan.DiskInfo);
        }
        SetPlan(plan);

        TargetAccount = FindAccountByNameOrId(AccountNameOption, AccountIdOption, false);
        if (TargetAccount == null)
        {
            FlushOutput();
            return;
        }

        try
        {
            if (!ApplyPlanSettings(plan))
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

        PlanManager.SavePlan(plan, true);
        WriteMessage(StringTable.PlanHasBeenCreated());
        WritePlanOutput(plan.ID);
    }

    private bool ApplyPlanSettings(BackupDiskImagePlan plan)
    {
        plan.ConnectionID = TargetAccount.ID;

        if (ActiveSetting.IsSpecified())
        {
            plan.Name = ActiveSetting.GetValue();
        }

        if (PlanTagOption.IsSpecified())
        {
            plan.Tag = PlanTagOption.GetValue();
        }

        if (!ApplyEncryptionAndStorageSettings() || !ApplyScheduleSettings())
        {
            return false;
        }

        if (!ApplySchedule(plan.ForceFullSchedule,
                _cbPeriodFullTypes, _cbSubPeriodPartFullTypes, _cbSubPeriodFullTypes, _cbDayOfWeekFullTypes, _cbDayOfMonthFullTypes,
                _ipIntervalPartFull, _ipIntervalFull, _ipRecurrencyFull,
                _tbStartTimePartFull, _tbStartTimeFull,
                _cbCancelScheduledBackupFullTypes))
        {
            return false;
        }

        if (!ApplyRetentionSettings() || !ApplyNotificationSettings())
        {
            return false;
        }

        if (plan.Schedule.Enabled)
            WriteFormatted(Resources.strBackupPlanScheduleAdvanceSummaryFormat, new object[] { plan.Schedule });

        if (plan.ForceFullSchedule.Enabled)
            WriteFormatted(!plan.UseDifferentialUpload ? StringTable.CachedString440() : StringTable.CachedString439(), new object[] { plan.ForceFullSchedule });

        return true;
    }
}
