/*
 * Runs an existing database backup plan from the command line. It finds the plan by ID when
 * ConnectionSetting is given, and otherwise by a case-insensitive match of ActiveSetting against
 * plan names. It then applies option overrides, saves the plan and starts its job. CanExecute
 * requires one of the two filters. InitializeCommand registers the two schedule options that
 * ApplyPlanSettings reads. On a lookup failure or a settings error the command logs, flushes
 * output and returns without saving.
 */
using System;

using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Plan;

using App.Resources;

public class DatabaseBackupTask : DatabaseBackupCommand {

	/// <summary>
	/// The plan being edited, as the database plan it is.
	/// </summary>
	private new BackupDatabasePlan Plan { get { return (BackupDatabasePlan)base.Plan; } set { base.Plan = value; } }

	protected CommandOption DiffScheduleOption;
	protected CommandOption LogScheduleOption;

	public DatabaseBackupTask() {
		Mode = PlanMode.DatabaseBackup;
	}

	public new CommandOption CreateCommandWord() {
		CommandWord = new CommandOption(StringTable.DBSwitch(), StringTable.DBSwitchAlias());
		return CommandWord;
	}

	protected override string GetCommandName() {
		string headerLine = StringTable.DBBackupAbbrLine1() + Environment.NewLine + Environment.NewLine;
		return headerLine + StringTable.PlanActionsBackup() + Environment.NewLine;
	}

	protected override void OnBeforeExecute() {
		string note = StringTable.DBBackupNote();
		GetOutputWriter().GetNotes().Add(new CommandNote(note, StringTable.DBBackupNoteText()));
	}

	protected override void OnExecute() {

		EngineSettings.Instance.Proxer.ApplyProxy();
		foreach (BasePlan plan in PlanManager.GetPlans()) {
			if (plan is BackupDatabasePlan) {
				if (ConnectionSetting.IsSpecified()) {
					// A value that is not a valid GUID matches no plan, so Plan stays null and the
					// error below reports the raw value.
					if (Guid.TryParse(ConnectionSetting.GetValue(), out Guid id) && plan.ID.Equals(id)) {
						Plan = (BackupDatabasePlan)plan;
						break;
					}
				} else {
					if (plan.Name.Equals(ActiveSetting.GetValue(), StringComparison.InvariantCultureIgnoreCase)) {
						Plan = (BackupDatabasePlan)plan;
						break;
					}
				}
			}
		}

		// The Plan getter casts base.Plan, and a null base value gives null here, so this catches
		// the case where no plan matched.
		if (Plan == null) {
			MessageLog.WriteError(StringTable.ErrPlanNotFound(), new string[] { ConnectionSetting.IsSpecified() ? ConnectionSetting.GetValue() : ActiveSetting.GetValue() });
			FlushOutput();
			return;
		}

		try {
			if (!ApplyPlanSettings()) {
				FlushOutput();
				return;
			}
		} catch(Exception e) {
			MessageLog.WriteError(e.Message, new string[0]);
			FlushOutput();
			return;
		}

		// The plan is stored with its overrides before its job is started.
		PlanManager.SavePlan(Plan, true);
		PlanManager.RunJob(Plan, true);
		WriteMessage(StringTable.PlanStarted());
		WritePlanOutput(Plan.ID);
	}

	protected override void InitializeCommand() {
		base.InitializeCommand();

		int idx = GetOutputWriter().IndexOf(GetCommandOption());

		DiffScheduleOption = new CommandOption(StringTable.DBDiffSwitch(), StringTable.CachedString671(), true);
		LogScheduleOption = new CommandOption(StringTable.DBTLogSwitch(), StringTable.CachedString671(), true);

		// IndexOf returns a negative value when the command option is not listed, so the new
		// options go at the end.
		if (idx < 0) {
			idx = GetOutputWriter().Options.Count;
		}

		GetOutputWriter().Insert(idx, DiffScheduleOption);
		// Both options are inserted at the same index, so the log option ends up ahead of the diff
		// option.
		GetOutputWriter().Insert(idx, LogScheduleOption);
	}

	protected override bool CanExecute() {
		if (!ActiveSetting.IsSpecified() && !ConnectionSetting.IsSpecified()) {
			MessageLog.WriteError(StringTable.ErrInvalidPlanFilter(), new string[0]);
			return false;
		}

		return base.CanExecute();
	}

	protected override bool ApplyPlanSettings() {
		// Schedule overrides apply only while the main schedule is enabled. SourceSetting turns
		// off all three schedules.
		if (Plan.Schedule.Enabled) {
			if (SourceSetting.IsSpecified()) {
				Plan.Schedule.Enabled = false;
				Plan.ScheduleDiff.Enabled = false;
				Plan.ScheduleTLog.Enabled = false;

				WriteMessage(StringTable.DisableSchedularMessage());
			}

			if (DiffScheduleOption.IsSpecified()) {
				Plan.ScheduleDiff.Enabled = false;
				WriteMessage(StringTable.DBDiffScheduleDisabled());
			}

			if (LogScheduleOption.IsSpecified()) {
				Plan.ScheduleTLog.Enabled = false;
				WriteMessage(StringTable.DBTLogScheduleDisabled());
			}
		}

		// If the base rejects the settings, the name, tag and connection are left unchanged.
		if (!base.ApplyPlanSettings()) {
			return false;
		}

		if (CredentialSetting.IsSpecified()) {
			Plan.Name = CredentialSetting.GetValue();
			WriteMessage(string.Format(StringTable.PlanNameSet(), Plan.Name));
		}

		if (PlanTagOption.IsSpecified()) {
			Plan.Tag = PlanTagOption.GetValue();
			WriteMessage(string.Format(StringTable.PlanTagSet(), Plan.Tag));
		}

		TargetAccount = FindAccountByNameOrId(AccountNameOption, AccountIdOption, true);

		// The connection ID changes only when an account was found.
		if (TargetAccount != null) {
			Plan.ConnectionID = TargetAccount.ID;
			WriteMessage(string.Format(StringTable.ConnectionIdSet(), Plan.ConnectionID));
		}

		return true;
	}
}
