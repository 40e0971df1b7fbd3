/*
 * Edits an existing file backup plan from command-line options. CanExecute requires a plan name or
 * ID and loads that plan into Plan through ReadPlan. OnExecute first runs ProcessArgs to apply
 * name, tag, account, items, filters, encryption, retention and schedule settings. It then merges
 * the selected, log and excluded items into the plan's item list, saves the plan, reports its ID
 * and optionally starts it. If ProcessArgs fails or throws, the method returns before the save.
 * Several option fields carry switches unlike their names, for example SourceFolderSetting holds
 * /disableForceFullSchedule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using App.Resources;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Plan;
using ProductResources = TorbeRo.Backup.Product.Resources;

public class SavePlanCommand : PlanCommandBase
{
    #region Arguments
    protected CommandOption ReBackupModifiedSince;
    #endregion

    /// <summary>
    /// The plan being edited, as the file plan it is.
    /// </summary>
    private new Plan Plan { get { return (Plan)base.Plan; } set { base.Plan = value; } }

    /// <summary>
    /// The command word of this command.
    /// </summary>
    private const string CommandLiteral = "editPlan";

    public SavePlanCommand()
    {
        Mode = PlanMode.Edit;
    }

    public new CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(CommandLiteral, Resources.EditPlanParameter);
        return CommandWord;
    }

	protected override void InitializeCommand()
	{
		// The base options must exist first: the new option below is positioned relative to one of
		// them, and RemoveUsedOptions runs after everything is added.
		base.InitializeCommand();

		SourceFolderSetting = new CommandOption(@"/disableForceFullSchedule", Resources.strEditPlanDisablePeriodDesciption, true);
		GetOutputWriter().Add(SourceFolderSetting);

		AddLogSettings(ToggleState.Disabled);

		// The help text embeds the current local date and time as a sample value.
		ReBackupModifiedSince = new CommandOption(@"/ReBackupSinceDate", string.Format(Resources.strEditPlanSinceParameterDescription, DateTime.Now.ToShortDateString() + StringTable.DateTimeSeparator() + DateTime.Now.ToShortTimeString()));
		// The new option is inserted just before /disableForceFullSchedule, so it is listed ahead
		// of it.
		GetOutputWriter().Insert(GetOutputWriter().IndexOf(SourceFolderSetting), ReBackupModifiedSince);

		RemoveUsedOptions();
	}

	protected override void OnBeforeExecute()
	{
		string example = StringTable.EditPlanExample();
		GetOutputWriter().GetNotes().Add(new CommandNote(example, StringTable.EditPlanExampleDescription()));

		example = StringTable.EditPlanSecondExample();
		GetOutputWriter().GetNotes().Add(new CommandNote(example, StringTable.EditPlanSecondExampleDescription()));
	}

	protected override bool CanExecute()
	{
		// ActiveSetting carries the plan name and ConnectionSetting the plan ID, as ReadPlan
		// shows; at least one of them is needed.
		if (!ActiveSetting.IsSpecified() && !ConnectionSetting.IsSpecified())
		{
			MessageLog.WriteError(Resources.strplanNameIsNotSpecifed);
			return false;
		}

        if (!base.CanExecute())
            return false;

		// ReadPlan runs only after the base checks pass. On success Plan is set before OnExecute
		// uses it.
		if (!ReadPlan())
			return false;

		return true;
	}

	private bool ProcessArgs() 
	{
		if (CredentialSetting.IsSpecified())
		{
			Plan.Name = CredentialSetting.Value;
			WriteMessage(string.Format(Resources.strPlanNameWillBeSetTo, Plan.Name));
		}

		if (PlanTagOption.IsSpecified())
		{
			Plan.Tag = PlanTagOption.Value;
			WriteMessage(string.Format(Resources.strPlanTagWillBeSetTo, Plan.Tag));
		}

		// The plan's account changes only when a matching account is found.
		TargetAccount = FindAccountByNameOrId(AccountNameOption, AccountIdOption, true);

		if (TargetAccount != null)
		{
			Plan.ConnectionID = TargetAccount.ID;
			WriteMessage(string.Format(Resources.strPlanAccountWillBeSetTo, Plan.ConnectionID));
		}

		// A non-empty item list replaces the plan's items. The new included paths, the usage and
		// the plan's current exclusions are then printed.
		if (PlanItemList != null && PlanItemList.Count > 0)
		{
			Plan.Items = PlanItemList;

			WriteMessage(StringTable.IncludedItemsHeader());
			foreach (PlanItem item in PlanItemList)
				WriteMessage(StringTable.ItemLinePrefix() + item.Path);

			WriteUsage();

			WriteMessage(StringTable.ExcludedItemsHeader());
			foreach (PlanItem item in Plan.ExcludedItems)
				WriteMessage(StringTable.ItemLinePrefix() + item.Path);
		}

		// Giving either filter option drops all stored filters first, whichever of the two was
		// given.
		if (IncludeFilters.IsSpecified() || ExcludeFilters.IsSpecified())
			Plan.BackupFilter.Filters.Clear();

		if (!ValidateDeleteOptions())
			return false;
		ApplyPlanOptions();

		// This option switches encryption off and prints the matching notice.
		if (DestinationSetting.IsSpecified())
		{
			Plan.UseEncryption = false;
			WriteMessage(Resources.strEncryptionIsNotSupportedInFreeVersion);
		}

        if (ReBackupModifiedSince.IsSpecified())
		{
            DateTime date;
			// The date is read in the current culture and taken as local time, then stored as UTC.
			// An unreadable date only writes an error; processing continues and the stored value
			// is left as it was.
			if (DateTime.TryParse(ReBackupModifiedSince.Value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out date))
			{
				Plan.ReBackupModifiedSinceUTC = date.ToUniversalTime();
				WriteFormatted(Resources.strReBackupWillBeSetTo, date);
			}
			else
			{
				MessageLog.WriteError(Resources.strIncorrectDateTime, ReBackupModifiedSince.Value);
			}
		}

		ApplyEncryptionAndStorageSettings();

		if (SourceSetting.IsSpecified())
		{
			Plan.Schedule.Enabled = false;
			WriteMessage(Resources.strScheduleDisabled);
		}

		if (SourceFolderSetting.IsSpecified())
		{
            Plan.ForceFullSchedule.Enabled = false;
			WriteMessage(Resources.strFullBackupScheduleDisabled);
		}

		// A failure in either schedule step ends processing with false, so the plan is not saved.
		if (!ApplyScheduleSettings())
			return false;

		if (!ApplySchedule(Plan.ForceFullSchedule, DailySchedule, WeeklySchedule, RetentionDays, RetentionCount, RetentionPeriod, RetentionWeeks, YearlySchedule, RetentionMonths, MonthlySchedule, RetentionYears, RetentionMax))
			return false;

		if (Plan.Schedule.Enabled)
			WriteFormatted(StringTable.ScheduleWillBeSetTo(), Plan.Schedule);

		if (Plan.ForceFullSchedule.Enabled)
		{
			// The wording of the full-backup schedule line depends on whether differential upload
			// is on.
			string format = Plan.UseDifferentialUpload ? StringTable.CachedString439() : StringTable.CachedString440();
			WriteFormatted(format, Plan.ForceFullSchedule);
		}

		return true;
	}

	protected override string GetCommandName()
	{
		// The SSE and Standard-IA help lines appear only in Mbs mode when the product allows them.
		// Otherwise an empty help line takes their place.
		bool isMbs = GetAccountMode() == AccountMode.Mbs;
		string sseHelp = isMbs && ProductResources.AllowSSE ? StringTable.CachedString386() : StringTable.EmptyHelpLine();
		string standardIaHelp = isMbs && ProductResources.AllowStandardIA ? StringTable.CachedString387() : StringTable.EmptyHelpLine();

		return string.Concat(new[]
		{
			StringTable.EditPlanHelpHeader(),
			Environment.NewLine,
			Environment.NewLine,
			StringTable.EditPlanHelpOptions(),
			sseHelp,
			standardIaHelp,
			StringTable.EditPlanHelpFooter(),
			Environment.NewLine
		});
	}

	protected override void OnExecute()
	{
		EngineSettings.Instance.Proxer.ApplyProxy();

		try
		{
			// A false result or an exception flushes output and returns before the plan is saved.
			if (!ProcessArgs())
			{
			    FlushOutput();
				return;
			}
		}
		catch (Exception ex)
		{
			MessageLog.WriteError(ex.Message);
			FlushOutput();
			return;
		}

		// Items selected on the command line replace the list; without any, the plan's current
		// items are kept.
		PlanItems includedItems = GetPlanItems(ItemsSelector, SourceItems);
		if (includedItems.Count > 0)
			PlanItemList = includedItems;
		else
			PlanItemList = Plan.Items;

		PlanItems includedFiles = GetPlanItems(LogFolderSetting, LogFileSetting);
		// Log items are added only if not already present, so no item appears twice.
		foreach (PlanItem item in includedFiles)
		{
			if (!PlanItemList.Contains(item))
				PlanItemList.Add(item);
		}

		// An excluded item that is itself in the list is simply removed. Otherwise it is recorded
		// as an exclusion only when it lies below one of the included paths.
		PlanItems excludeItems = GetPlanItems(HistorySetting, StatusSetting);
		foreach (PlanItem item in excludeItems)
		{
			if (PlanItemList.Contains(item))
			{
				PlanItemList.Remove(item);
			}
			else
			{
				//now make sure excluded items are subset of included
				string path = item.ComparablePath.TrimEnd('\\');
				foreach (var scopeItem in PlanItemList.Union(includedItems))
				{ 
					string scope = scopeItem.ComparablePath.TrimEnd('\\');
					// Suppose PathCombiner.Separator is '\\' and scope is "C:\Data". For path
					// "C:\Data\Logs", index is 0 and the text past scope.Length is "\Logs", which
					// starts with the separator, so the item is excluded. For path "C:\Data2" that
					// text is "2", so no exclusion is made.
					int index = path.IndexOf(scope, StringComparison.OrdinalIgnoreCase);
					if (index != -1)
					{
						string roots = path.Substring(scope.Length);
						if (roots.Length > 0 && roots[0] == PathCombiner.Separator)
						{
							// The first matching scope ends the search, and an exclusion already
							// in the plan is not added again.
							if (Plan.ExcludedItems.Contains(item))
								break;

							Plan.ExcludedItems.Add(item);
							break;
						}
					}
				}
			}
		}

		Plan.Items = PlanItemList;

		// The plan is saved before its ID is output, and it is started only when the start option
		// is given.
		PlanManager.SavePlan(Plan, true);
		WriteMessage(Resources.strNewPlanCreated);

		OutputPlanResult(Plan.ID);

		if (PlanSource.IsSpecified())
		{
			Plan.Start(false, false);
			WriteMessage(Resources.strNewPlanStarted);
			WriteMessage(Resources.strNewPlanStartedNotModal);
		}
	}

    /// <summary>
    /// Only plans of type Plan are considered, and the first match wins. When an ID is given, plans
    /// are matched by Guid alone and the name is ignored. Otherwise the name is compared
    /// case-insensitively under the invariant culture.
    /// </summary>
    private bool ReadPlan()
    {
        foreach (BasePlan plan in PlanManager.GetAllPlans())
        {
            if (plan is Plan)
            {
                if (ConnectionSetting.IsSpecified())
                {
                    // A malformed ID matches no plan, so it is reported as not found.
                    if (!Guid.TryParse(ConnectionSetting.Value, out Guid id) || !plan.ID.Equals(id))
                        continue;

                    Plan = (Plan)plan;
                    break;
                }

                if (!plan.Name.Equals(ActiveSetting.Value, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                Plan = (Plan)plan;
                break;
            }
        }

        // The error names whichever of ID or name was used for the search.
        if (Plan == null)
        {
            MessageLog.WriteError(Resources.strUplugPlanIsNotFound, ConnectionSetting.IsSpecified() ? ConnectionSetting.Value : ActiveSetting.Value);
            return false;
        }

        return true;
    }
}
