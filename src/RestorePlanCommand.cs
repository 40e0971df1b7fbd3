/*
 * Edits an existing restore plan and saves it without starting a job. CanExecute runs the base
 * checks and then FindRestorePlan, which stores the matched plan in Plan, and OnExecute relies on
 * that plan. OnExecute applies the proxy, edits the plan and saves it with PlanManager.SetPlan.
 * EditPlan validates the options before UpdatePlanItems changes the plan's item list.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using TorbeRo.Backup.CommandLine;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Plan;

public class RestorePlanCommand : RestoreCommand
{
    public RestorePlanCommand()
    {
        // Fixes the plan mode to Windows for this command.
        Mode = PlanSettingsBase.PlanMode.Windows;
    }

    public new CommandOption CreateCommandWord()
    {
        // Declared with new; the option uses the plan name parameter and is kept in CommandWord.
        CommandWord = new CommandOption(ConstParameter_Strings.strNameParameterName,
            Resources.EditRestoreFilesPlan_Run_Plan_name_is_not_specified + Environment.NewLine);

        return CommandWord;
    }

    protected override string GetCommandName()
    {
        return Resources.strRestorePlanCommandDescription + Environment.NewLine + Environment.NewLine + StringTable.RestorePlanCommandNotes() + Environment.NewLine;
    }

    protected override void OnExecute()
    {
        // Proxy settings are applied before any plan work.
        EngineSettings.Instance.Proxer.ApplyProxy();

        if (!EditPlan())
        {
            FlushOutput();
            return;
        }

        PlanManager.SetPlan((BasePlan)GetPlan(), true);
    }

    protected override void InitializeCommand()
    {
        base.InitializeCommand();
        AddLogSettings(CommandBase.ToggleState.Enabled);
        RemoveUsedOptions();
    }

    private bool EditPlan()
    {
        // The schedule is disabled before validation, so the plan object is changed even when
        // validation then fails; in that case the command returns without saving.
        if (SourceSetting.IsSpecified())
        {
            ((BasePlan)GetPlan()).Schedule.Enabled = false;
            WriteMessage(Resources.strSucceedBackupDisablingSchedule);
        }

        if (!base.Validate())
        {
            return false;
        }

        // Item changes are made only after validation passes.
        UpdatePlanItems();

        if (((BasePlan)GetPlan()).Schedule.Enabled)
        {
            WriteFormatted(Resources.strBackupPlanScheduleAdvanceSummaryFormat, new object[] { ((BasePlan)GetPlan()).Schedule });
        }

        return true;
    }

    protected override bool CanExecute()
    {
        // The plan lookup runs only if the base checks pass; a missing plan is reported inside
        // FindRestorePlan.
        if (!base.CanExecute())
        {
            return false;
        }

        if (!FindRestorePlan())
        {
            return false;
        }

        return true;
    }

    private bool FindRestorePlan()
    {
        // Takes the first RestorePlan that matches the ID in ConnectionSetting or, when no ID is
        // given, the case-insensitive name in ActiveSetting.
        foreach (BasePlan item in PlanManager.GetPlans())
        {
            if (item is RestorePlan)
            {
                if (ConnectionSetting.IsSpecified())
                {
                    if (item.ID.Equals(new Guid(ConnectionSetting.GetValue())))
                    {
                        Plan = (RestorePlan)item;
                        break;
                    }
                }
                else if (item.Name.Equals(ActiveSetting.GetValue(), StringComparison.InvariantCultureIgnoreCase))
                {
                    Plan = (RestorePlan)item;
                    break;
                }
            }
        }

        if (Plan == null)
        {
            MessageLog.WriteError(Resources.strErrorPlanNotFound, new[] { ConnectionSetting.IsSpecified() ? ConnectionSetting.GetValue() : ActiveSetting.GetValue() });
            return false;
        }

        return true;
    }

    private void UpdatePlanItems()
    {
        // The selection values first replace the whole item list, and the add and remove steps
        // below then work on the result. For example, with items [A], a value B given both to
        // LogFileSetting and to StatusSetting is added and then removed, which leaves [A].
        if (SelectionOption.IsSpecified())
        {
            WriteMessage(StringTable.PlanItemsReplacedMessage());
            ((List<PlanItem>)GetPlan().Items).Clear();

            foreach (string value in SelectionOption.GetValues())
            {
                GetPlan().Items.Add(value);
                WriteFormatted(StringTable.CachedString622(), new object[] { value });
            }
        }

        AddPlanItems(LogFileSetting);
        AddPlanItems(LogFolderSetting);
        RemovePlanItems(StatusSetting);
        RemovePlanItems(HistorySetting);
    }

    private void AddPlanItems(CommandOption option)
    {
        if (option.IsSpecified())
        {
            PlanItem item;
            foreach (string value in option.GetValues())
            {
                item = new PlanItem(value);
                // A value already present is reported instead of being added again; the check uses
                // List.Contains with a new PlanItem built from the value.
                if (((List<PlanItem>)GetPlan().Items).Contains(item))
                {
                    WriteFormatted(StringTable.PlanItemAlreadyAddedMessage(), new object[] { value });
                }
                else
                {
                    GetPlan().Items.Add(value);
                    WriteFormatted(StringTable.CachedString622(), new object[] { value });
                }
            }
        }
    }

    private void RemovePlanItems(CommandOption option)
    {
        if (option.IsSpecified())
        {
            PlanItem item;
            foreach (string value in option.GetValues())
            {
                item = new PlanItem(value);
                // List.Remove drops only the first matching item; a value that is absent is
                // reported as not found.
                if (((List<PlanItem>)GetPlan().Items).Contains(item))
                {
                    ((List<PlanItem>)GetPlan().Items).Remove(item);
                    WriteFormatted(StringTable.PlanItemRemovedMessage(), new object[] { value });
                }
                else
                {
                    WriteFormatted(StringTable.PlanItemNotFoundMessage(), new object[] { value });
                }
            }
        }
    }
}
