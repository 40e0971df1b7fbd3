/*
 * Command-line restore command that builds a restore plan from the parsed options, or from a copy
 * of an existing plan, then validates, saves and runs it and writes its ID as structured output.
 * InitializeCommand registers the options. OnExecute applies the proxy, runs Validate, and only on
 * success saves, runs and reports the plan. Validate calls LoadRestorePlan first, which may switch
 * the mode from Create to Edit, and ApplyRestoreItems later reads that mode to leave a copied
 * plan's items alone.
 */
using System;
using App.Resources;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Plan;
using PlanOutputObject = TorbeRo.Backup.CommandLine.Output.PlanOutputObject;

public class RestoreCommand : FileRestoreCommandBase
{
    public PlanOutputObject PlanOutput = new PlanOutputObject();

    public RestoreCommand()
    {
        Mode = PlanMode.Create;
    }

    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(Localization.StringTable.CachedString617(), Localization.StringTable.CachedString618());
        return CommandWord;
    }

    /// <summary>
    /// Nothing is written unless structured output is on. The content type is emitted before the
    /// text, and PlanOutput is cleared afterwards so a later call starts from empty fields.
    /// </summary>
    public void WritePlanOutput(Guid planId)
    {
        if (CommandContext.IsStructuredOutput)
        {
            PlanOutput.Result = GetResultMessage();
            PlanOutput.Errors = CommandContext.ErrorOutput.Errors;
            PlanOutput.Warnings = CommandContext.ErrorOutput.Warnings;

            PlanOutput.Id = planId;

            CommandContext.OutputText = OutputFormatter<PlanOutputObject>.GetString(PlanOutput, CommandContext.IsJsonFormat);
            CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
            CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);

            PlanOutput.Clear();
        }
    }

    protected override string GetCommandName()
    {
        // The two localized texts are separated by a blank line and end with a line break.
        return Localization.StringTable.CachedString619() + Environment.NewLine + Environment.NewLine + Localization.StringTable.CachedString620() + Environment.NewLine;
    }

    protected override void OnExecute()
    {
        EngineSettings.Instance.Proxer.ApplyProxy();

        // On failure the collected messages are flushed, and nothing is saved or run.
        if (!Validate())
        {
            FlushOutput();
            return;
        }

        PlanManager.SavePlan(GetPlan(), true);
        PlanManager.RunJob(GetPlan(), true);
        WritePlanOutput(GetPlan().ID);
    }

    protected override void InitializeCommand()
    {
        AddPlanOptions();
        AddRestorePlanOptions();
        AddFileRestoreOptions();
        PlanFactory factory = new PlanFactory();
        // Takes the Restore template from a new factory, masks it and registers it with the output
        // writer; base initialization runs last, after all options are added.
        EncryptionPasswordOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Restore);
        EncryptionPasswordOption.SetMasked(true);
        GetOutputWriter().Add(EncryptionPasswordOption);
        AddReportLogSettings(ToggleState.Enabled);
        ReportEnabled = false;
        AddNotificationSettings(ToggleState.Enabled);
        AddDefaultOptions();
        AddReportSettings(out ScheduleTypeSetting, out DailyTimeSetting, out DayOfMonthSetting, out WeekDaysSetting, out WeekNumberSetting,
            out DailyFromSetting, out DailyTillSetting, out DailyRecurrenceSetting, out DailyPeriodSetting, out RepeatEverySetting,
            out OnceDateSetting, Localization.StringTable.ScheduleReportTitle());
        base.InitializeCommand();
    }

    /// <summary>
    /// A missing account ends validation at once. Later steps are combined with &amp;=, so each one
    /// runs and reports its own errors even after an earlier one fails. A schedule failure returns
    /// immediately, skipping notifications and restore items. ApplyRestoreItems runs whatever the
    /// result.
    /// </summary>
    protected bool Validate()
    {
        TargetAccount = FindAccountByNameOrId(AccountNameOption, AccountIdOption, TargetAccount != null);
        if (TargetAccount == null)
        {
            return false;
        }
        bool isValid = true;
        isValid &= LoadRestorePlan();
        isValid &= ApplyRestorePlanOptions();
        isValid &= ApplyFileRestoreOptions();
        isValid &= ApplyDecryptionPassword();
        isValid &= ApplyPrePostActions();
        if (!ApplyScheduleSettings())
        {
            return false;
        }
        isValid &= ApplyNotificationSettings();
        ApplyRestoreItems();
        return isValid;
    }

    /// <summary>
    /// In Create mode, a plan reference loads a copy of that plan, takes its connection as the
    /// target account and switches to Edit mode. The type check is exact, so a subclass of
    /// RestorePlan is rejected as well. The name is set only in Edit mode, from CredentialSetting.
    /// </summary>
    protected bool LoadRestorePlan()
    {
        if (IsCreateMode())
        {
            Plan = new RestorePlan();
            if (PlanReference.IsSpecified())
            {
                BasePlan plan = PlanManager.FindPlan(PlanReference.GetValue());
                if (plan == null)
                {
                    MessageLog.WriteError(Localization.StringTable.PlanNotFound(), new string[] { PlanReference.GetValue() });
                    return false;
                }
                Type planType = plan.GetType();
                if (planType != typeof(RestorePlan))
                {
                    MessageLog.WriteError(Localization.StringTable.CachedString621(), new string[] { PlanReference.GetValue() });
                    return false;
                }
                Plan = (RestorePlan)plan.CreatePlanCopy();
                TargetAccount = plan.GetActualConnection();
                Mode = PlanMode.Edit;
            }
        }
        if (IsEditMode() && CredentialSetting.IsSpecified())
        {
            GetPlan().Name = CredentialSetting.GetValue();
        }
        return true;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: base checks, plan target, point in time,
    /// then file restore options.
    /// </summary>
    protected override bool CanExecute()
    {
        if (!base.CanExecute())
        {
            return false;
        }
        if (!ValidatePlanTarget())
        {
            return false;
        }
        if (!ValidatePointInTime())
        {
            return false;
        }
        if (!ValidateFileRestoreOptions())
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// In Edit mode, reached through a referenced plan, the items, connection and restore type stay
    /// as copied. Otherwise each selected item is added and echoed, and the connection comes from
    /// TargetAccount, which Validate has already checked for null.
    /// </summary>
    private void ApplyRestoreItems()
    {
        if (IsEditMode())
        {
            return;
        }
        if (SelectionOption.IsSpecified())
        {
            foreach (string item in SelectionOption.GetValues())
            {
                GetPlan().Items.Add(item);
                WriteFormatted(Localization.StringTable.CachedString622(), new object[] { item });
            }
        }
        else
        {
            WriteMessage(Localization.StringTable.CachedString623());
        }
        GetPlan().ConnectionID = TargetAccount.ID;
        // The restore type is always reset to Files.
        GetPlan().RestorePlanType = RestorePlanType.Files;
    }
}
