using System;
using App.Resources;
using TorbeRo.Backup.Engine.Plan;

/// <summary>
/// Creates an image-based backup plan; BackupDiskImageCommand edits one with the same options.
/// </summary>
public class CommandBase3 : BackupPlanHolder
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

    public CommandBase3()
    {
        Mode = PlanMode.Create;
    }

    public new CommandOption GetDefaultAccount()
    {
        AccountOption = new CommandOption("createImagePlan", "Create an image-based backup plan");
        return AccountOption;
    }

    protected override void InitializeCommand()
    {
        ((PlanSettingsBase)this).GetDefaultAccount();
        base.AddDefaultOptions();
        ((CommandBase)this).AddDefaultOptions();
        // The force-full schedule, as the file plans have it.
        // AddReportSettings hands its options out in another order than ApplySchedule takes them (see
        // PlanCommandBase); these fields follow the order BackupDiskImageCommand passes to ApplySchedule.
        AddReportSettings(out _cbPeriodFullTypes, out _cbSubPeriodPartFullTypes, out _tbStartTimePartFull, out _ipIntervalFull,
            out _ipRecurrencyFull, out _cbDayOfMonthFullTypes, out _ipIntervalPartFull, out _cbSubPeriodFullTypes, out _cbDayOfWeekFullTypes,
            out _tbStartTimeFull, out _cbCancelScheduledBackupFullTypes, StringTable.CachedString248());
        base.InitializeCommand();
    }

    protected override void OnExecute()
    {
        throw new NotImplementedException();
    }
}
