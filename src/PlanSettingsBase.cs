/*
 * Builds the command-line options shared by plan create and edit commands, then copies their
 * parsed values into a BasePlan's target, notification and schedule settings. The Add methods
 * create CommandOption objects, keep them in protected fields or out parameters, and register each
 * with the output writer in the order they are added. The Validate, Load and Apply methods later
 * read those same objects, so each Add method must run before any method that reads its options.
 * Mode decides which plan-target options are created and which check ValidatePlanTarget makes.
 * Plan must be assigned before the Apply methods write notification and schedule settings into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using TorbeRo.Base.Schedule;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Utils;
using TorbeRo.Backup.Engine;

public abstract class PlanSettingsBase : CommandBase
{
    /// <summary>
    /// Only two distinct values exist. Backup2 is 0 and Restore is 1; Create and FileBackup equal
    /// Backup2, while Edit, Windows and DatabaseBackup equal Restore. A test against one alias
    /// therefore matches all the names that share its value.
    /// </summary>
    public enum PlanMode
    {
        Backup2,
        Restore,
        Create = Backup2,
        FileBackup = Backup2,
        Edit = Restore,
        Windows = Restore,
        DatabaseBackup = Restore,
    }

    /// <summary>
    /// Public ordinal names. ApplySchedule matches week numbers against localized table strings,
    /// not against these constants.
    /// </summary>
    public const string FirstOrdinal = "First";
    public const string SecondOrdinal = "Second";
    public const string ThirdOrdinal = "Third";
    public const string FourthOrdinal = "Fourth";
    public const string PenultimateOrdinal = "Penultimate";
    public const string LastOrdinal = "Last";

    /// <summary>
    /// Left unassigned, this holds the zero value Backup2, so IsCreateMode returns true.
    /// </summary>
    protected PlanMode Mode;

    /// <summary>
    /// Each option field stays null until the Add method that creates it runs. Some are created
    /// only under a condition (mode, offline edition, ReportEnabled), which is why several Apply
    /// steps test for null first.
    /// </summary>
    protected CommandOption LogFileSetting;
    protected CommandOption StatusSetting;
    protected CommandOption LogFolderSetting;
    protected CommandOption HistorySetting;
    protected CommandOption RetentionSetting;
    protected CommandOption DailyRecurrenceSetting;
    protected CommandOption DailyPeriodSetting;
    protected CommandOption DailyFromSetting;
    protected CommandOption DailyTillSetting;
    protected CommandOption ScheduleTypeSetting;
    protected CommandOption DailyTimeSetting;
    protected CommandOption DayOfMonthSetting;
    protected CommandOption WeekDaysSetting;
    protected CommandOption WeekNumberSetting;
    protected CommandOption RepeatEverySetting;
    protected CommandOption OnceDateSetting;
    protected CommandOption StopAfterSetting;
    protected CommandOption ActiveSetting;
    protected CommandOption ConnectionSetting;
    protected CommandOption CredentialSetting;
    /// <summary>
    /// Created only in create mode. ValidatePlanTarget reads it only in that mode, but LoadPlan
    /// reads it unconditionally, so LoadPlan needs AddPlanOptions to have run in create mode.
    /// </summary>
    protected CommandOption PlanReference;
    protected CommandOption DestinationSetting;
    protected CommandOption SourceSetting;
    protected CommandOption SourceFolderSetting;
    protected CommandOption SuccessLogSetting;
    protected CommandOption SuccessLogPathSetting;
    protected CommandOption ErrorLogSetting;
    protected CommandOption ErrorLogPathSetting;
    /// <summary>
    /// Target of ApplyNotificationSettings and ApplyScheduleSettings; both dereference it, so it
    /// must be assigned before either runs.
    /// </summary>
    protected BasePlan Plan;
    protected CommandOption NotificationModeSetting;
    protected CommandOption NotificationSubjectSetting;
    protected CommandOption ReportSetting;
    protected CommandOption EventLogModeSetting;
    /// <summary>
    /// None of the Add methods here creates this option, so ApplyNotificationSettings checks it for
    /// null before reading it.
    /// </summary>
    protected CommandOption ForceMissedScheduleSetting;

    /// <summary>
    /// Read by AddNotificationSettings. Setting it to false before that call skips the report
    /// option, and the null check in ApplyNotificationSettings then leaves GenerateReport
    /// untouched.
    /// </summary>
    protected bool ReportEnabled = true;

    protected PlanSettingsBase()
    {
    }

    /// <summary>
    /// Appends four log-related options (file, folder, status, history) to the output writer. Each
    /// help text splices the state-dependent word between two table strings.
    /// </summary>
    protected internal void AddLogSettings(ToggleState state)
    {
        // Disabled selects one table string; every other ToggleState selects the other. The same
        // choice is repeated in AddReportLogSettings and AddNotificationSettings.
        string planTypeName = (state == ToggleState.Disabled) ? Localization.StringTable.CachedString159() : Localization.StringTable.CachedString158();

        this.LogFileSetting = new CommandOption(Localization.StringTable.CachedString160(), Localization.StringTable.CachedString161() + planTypeName + Localization.StringTable.CachedString162());
        base.GetOutputWriter().Add(this.LogFileSetting);

        this.LogFolderSetting = new CommandOption(Localization.StringTable.CachedString163(), Localization.StringTable.CachedString164() + planTypeName + Localization.StringTable.CachedString162());
        base.GetOutputWriter().Add(this.LogFolderSetting);

        this.StatusSetting = new CommandOption(Localization.StringTable.CachedString165(), Localization.StringTable.CachedString166() + planTypeName + Localization.StringTable.CachedString162());
        base.GetOutputWriter().Add(this.StatusSetting);

        this.HistorySetting = new CommandOption(Localization.StringTable.CachedString167(), Localization.StringTable.CachedString168() + planTypeName + Localization.StringTable.CachedString162());
        base.GetOutputWriter().Add(this.HistorySetting);
    }

    /// <summary>
    /// Registers the options that identify and target a plan. Two factory templates and the active
    /// option are always added, followed by the create-only or edit-only options and then retention
    /// and stop-after. ValidatePlanTarget and LoadPlan depend on the fields set here.
    /// </summary>
    protected internal void AddPlanOptions()
    {
        PlanFactory factory = new PlanFactory();

        // These two options come pre-built from the factory rather than from the CommandOption
        // constructor, and are stored in fields the base class provides.
        this.AccountNameOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Verify);
        base.GetOutputWriter().Add(this.AccountNameOption);

        this.AccountIdOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Cleanup);
        base.GetOutputWriter().Add(this.AccountIdOption);

        this.ActiveSetting = new CommandOption(Localization.StringTable.CachedString169(), Localization.StringTable.CachedString170());
        base.GetOutputWriter().Add(this.ActiveSetting);

        // IsCreateMode and IsEditMode cover the only two PlanMode values, so exactly one of these
        // two blocks runs.
        if (this.IsCreateMode())
        {
            this.PlanReference = new CommandOption(Localization.StringTable.CachedString171(), Localization.StringTable.CachedString172());
            // The alias lets the same option be given under a second name.
            this.PlanReference.GetAliases().Add(Localization.StringTable.CachedString173());
            base.GetOutputWriter().Add(this.PlanReference);
        }

        if (this.IsEditMode())
        {
            this.ConnectionSetting = new CommandOption(Localization.StringTable.CachedString174(), Localization.StringTable.CachedString175());
            // Inserted at position 1 of the writer's list rather than appended, so it is listed
            // near the top, ahead of the options added just before it. At least three options have
            // already been added here, so index 1 exists.
            base.GetOutputWriter().Insert(1, this.ConnectionSetting);

            this.CredentialSetting = new CommandOption(Localization.StringTable.CachedString176(), Localization.StringTable.CachedString177());
            base.GetOutputWriter().Add(this.CredentialSetting);

            this.DestinationSetting = factory.GetPlanTemplate(PlanFactory.PlanKind.Compressed);
            base.GetOutputWriter().Add(this.DestinationSetting);

            this.SourceSetting = factory.GetPlanTemplate(PlanFactory.PlanKind.Encrypted);
            base.GetOutputWriter().Add(this.SourceSetting);
        }

        this.RetentionSetting = new CommandOption(Localization.StringTable.CachedString60(), Localization.StringTable.CachedString178(), Localization.StringTable.CachedString179());
        base.GetOutputWriter().Add(this.RetentionSetting);

        this.StopAfterSetting = new CommandOption(Localization.StringTable.CachedString180(), Localization.StringTable.CachedString181());
        base.GetOutputWriter().Add(this.StopAfterSetting);
    }

    /// <summary>
    /// These mode checks decide which options are created and which checks ValidatePlanTarget
    /// applies.
    /// </summary>
    protected internal bool IsCreateMode()
    {
        // Also true for Create and FileBackup, which share Backup2's value.
        return this.Mode == PlanMode.Backup2;
    }

    protected internal bool IsEditMode()
    {
        // Also true for Edit, Windows and DatabaseBackup, which share Restore's value.
        return this.Mode == PlanMode.Restore;
    }

    /// <summary>
    /// Returns false after logging an error when the mode's required target is absent. Create mode
    /// needs the active option or a plan reference; edit mode needs the active option or a
    /// connection. AddPlanOptions must have run first, because ActiveSetting is dereferenced in
    /// both checks.
    /// </summary>
    protected internal bool ValidatePlanTarget()
    {
        // IsCreateMode is tested first, so PlanReference is dereferenced only in the mode that
        // created it. Example: in create mode with neither option given, the error is logged and
        // false is returned.
        if (this.IsCreateMode() && !this.ActiveSetting.IsSpecified() && !this.PlanReference.IsSpecified())
        {
            MessageLog.WriteError(Localization.StringTable.CachedString182());
            return false;
        }

        // Same pattern for edit mode. ConnectionSetting exists only when AddPlanOptions ran in
        // edit mode, which the short-circuit guarantees here.
        if (this.IsEditMode() && !this.ActiveSetting.IsSpecified() && !this.ConnectionSetting.IsSpecified())
        {
            MessageLog.WriteError(Localization.StringTable.CachedString183());
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adds the success-log and error-log options and their path options, in that order. The state
    /// word is inserted once into each flag description and twice into each path description.
    /// </summary>
    protected void AddReportLogSettings(ToggleState state)
    {
        string planTypeName = (state == ToggleState.Disabled) ? Localization.StringTable.CachedString159() : Localization.StringTable.CachedString158();

        this.SuccessLogSetting = new CommandOption(Localization.StringTable.CachedString184(), Localization.StringTable.CachedString185() + planTypeName + Localization.StringTable.CachedString186());
        base.GetOutputWriter().Add(this.SuccessLogSetting);

        // The third constructor argument is the same table string that the report option in
        // AddNotificationSettings uses.
        this.SuccessLogPathSetting = new CommandOption(Localization.StringTable.CachedString187(),
            Localization.StringTable.CachedString188() + planTypeName + Localization.StringTable.CachedString189() + planTypeName + Localization.StringTable.CachedString190(),
            Localization.StringTable.CachedString150());
        base.GetOutputWriter().Add(this.SuccessLogPathSetting);

        this.ErrorLogSetting = new CommandOption(Localization.StringTable.CachedString191(), Localization.StringTable.CachedString192() + planTypeName + Localization.StringTable.CachedString193());
        base.GetOutputWriter().Add(this.ErrorLogSetting);

        this.ErrorLogPathSetting = new CommandOption(Localization.StringTable.CachedString194(),
            Localization.StringTable.CachedString195() + planTypeName + Localization.StringTable.CachedString196() + planTypeName + Localization.StringTable.CachedString197(),
            Localization.StringTable.CachedString150());
        base.GetOutputWriter().Add(this.ErrorLogPathSetting);
    }

    /// <summary>
    /// Adds the notification mode, subject, report and event-log options. The subject and report
    /// options may be skipped, leaving their fields null; ApplyNotificationSettings is written to
    /// cope with that.
    /// </summary>
    public void AddNotificationSettings(ToggleState state)
    {
        string planTypeName = (state == ToggleState.Disabled) ? Localization.StringTable.CachedString159() : Localization.StringTable.CachedString158();

        this.NotificationModeSetting = new CommandOption(Localization.StringTable.CachedString198(),
            Localization.StringTable.CachedString199() + planTypeName + Localization.StringTable.CachedString200(),
            Localization.StringTable.CachedString201());
        base.GetOutputWriter().Add(this.NotificationModeSetting);

        // In offline mode no subject option exists, and ApplyNotificationSettings skips the
        // subject step through its null check.
        if (!EditionInfo.IsOfflineMode())
        {
            this.NotificationSubjectSetting = new CommandOption(Localization.StringTable.CachedString202(), Localization.StringTable.CachedString203());
            this.NotificationSubjectSetting.GetAliases().Add(Localization.StringTable.CachedString204());
            base.GetOutputWriter().Add(this.NotificationSubjectSetting);
        }

        if (this.ReportEnabled)
        {
            this.ReportSetting = new CommandOption(Localization.StringTable.CachedString205(), Localization.StringTable.CachedString206(), Localization.StringTable.CachedString150());
            base.GetOutputWriter().Add(this.ReportSetting);
        }

        this.EventLogModeSetting = new CommandOption(Localization.StringTable.CachedString207(),
            Localization.StringTable.CachedString208() + planTypeName + Localization.StringTable.CachedString209(),
            Localization.StringTable.CachedString201());
        base.GetOutputWriter().Add(this.EventLogModeSetting);
    }

    /// <summary>
    /// Returns a fresh T, or a copy of the referenced plan when a plan reference was given. On a
    /// copy, backuptarget is replaced with the found plan's actual connection. On a missing plan or
    /// a type mismatch it logs an error, returns null and leaves backuptarget as the caller passed
    /// it.
    /// </summary>
    public T LoadPlan<T>(ref BaseConnection backuptarget) where T : BasePlan, new()
    {
        T plan;
        if (this.PlanReference.IsSpecified())
        {
            BasePlan cloningPlan = PlanManager.FindPlan(this.PlanReference.Value);
            if (cloningPlan == null)
            {
                MessageLog.WriteError(Localization.StringTable.CachedString210(), this.PlanReference.Value);
                return null;
            }

            // The found plan must be of the requested plan type T before it is copied; a plan of
            // another kind is refused with an error.
            if (!(cloningPlan is T))
            {
                MessageLog.WriteError(Localization.StringTable.CachedString211());
                return null;
            }

            plan = (T)cloningPlan.CreatePlanCopy();
            // The connection is taken from the found plan, not from the copy.
            backuptarget = cloningPlan.GetActualConnection();
        }
        else
        {
            // No reference was given, so backuptarget keeps whatever value the caller passed in.
            plan = new T();
        }

        return plan;
    }

    /// <summary>
    /// Copies the email, report, event-log and missed-schedule options into Plan. It returns false
    /// only when email sending is requested but the engine's notification settings lack a needed
    /// address or server. Both of those checks run before anything is written, so a false result
    /// leaves Plan unchanged.
    /// </summary>
    protected internal bool ApplyNotificationSettings()
    {
        bool sendNotification = false;
        bool onlyOnFailure = false;

        // The first mode keyword enables email for every run; the second enables it only on
        // failure.
        if (this.NotificationModeSetting.IsSpecified())
        {
            string notificationMode = this.NotificationModeSetting.Value;
            // An unknown mode turns email notification off, because both flags start false and
            // are written below; without a mode option the plan keeps its notification.
            if (notificationMode == Localization.StringTable.CachedString212())
            {
                sendNotification = true;
            }
            else if (notificationMode == Localization.StringTable.CachedString213())
            {
                sendNotification = true;
                onlyOnFailure = true;
            }
        }

        // Checks run only when sending was requested. Outside offline mode an email address must
        // be configured, and when the edition uses an SMTP server a server name must be configured
        // as well.
        if (sendNotification)
        {
            if (!EditionInfo.IsOfflineMode() &&
                string.IsNullOrEmpty(TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.Email))
            {
                MessageLog.WriteError(Localization.StringTable.CachedString214());
                return false;
            }

            if (EditionInfo.UsesSmtpServer() &&
                string.IsNullOrEmpty(TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.Server))
            {
                MessageLog.WriteError(Localization.StringTable.CachedString215());
                return false;
            }
        }

        // Created on demand so the writes below never dereference null.
        if (this.Plan.Notification == null)
        {
            this.Plan.Notification = new NotificationSettings();
        }

        // Guarded again so that, without a mode option, existing SendNotification and
        // OnlyOnFailure values are kept.
        if (this.NotificationModeSetting.IsSpecified())
        {
            this.Plan.Notification.SendNotification = sendNotification;
            this.Plan.Notification.OnlyOnFailure = onlyOnFailure;
        }

        // NotificationSubjectSetting is null in offline mode, and ReportSetting is null when
        // ReportEnabled was false, hence the null tests.
        if (this.NotificationSubjectSetting != null && this.NotificationSubjectSetting.IsSpecified())
        {
            this.Plan.Notification.Subject = this.NotificationSubjectSetting.Value;
        }

        // GenerateReport is written only when the option's value reads as yes or no; any other
        // value is reported and leaves it as it was.
        if (this.ReportSetting != null && this.ReportSetting.IsSpecified()
            && this.ReportSetting.IsBooleanValue(true))
        {
            this.Plan.Notification.GenerateReport = this.ReportSetting.GetBoolValue();
        }

        // Created on demand, as for Notification, before the event-log mode is applied.
        if (this.Plan.WindowsEventLogNotification == null)
        {
            this.Plan.WindowsEventLogNotification = new WindowsEventLogNotificationSettings();
        }

        // Unlike email, an unknown event log mode leaves the existing event log settings as they
        // are. The "off" keyword changes only SendNotification and keeps OnlyOnFailure.
        if (this.EventLogModeSetting.IsSpecified())
        {
            string eventLogMode = this.EventLogModeSetting.Value;
            if (eventLogMode == Localization.StringTable.CachedString212())
            {
                this.Plan.WindowsEventLogNotification.SendNotification = true;
                this.Plan.WindowsEventLogNotification.OnlyOnFailure = false;
            }
            else if (eventLogMode == Localization.StringTable.CachedString213())
            {
                this.Plan.WindowsEventLogNotification.SendNotification = true;
                this.Plan.WindowsEventLogNotification.OnlyOnFailure = true;
            }
            else if (eventLogMode == Localization.StringTable.CachedString216())
            {
                this.Plan.WindowsEventLogNotification.SendNotification = false;
            }
        }

        // Reads GetBoolValue directly, without the IsBooleanValue check used for the report
        // option.
        if (this.ForceMissedScheduleSetting != null && this.ForceMissedScheduleSetting.IsSpecified())
        {
            this.Plan.ForceMissedSchedule = this.ForceMissedScheduleSetting.GetBoolValue();
        }

        return true;
    }

    /// <summary>
    /// Writes the chosen recurrence into schedule from the given options and returns false after
    /// logging an error on invalid input. With a schedule type it sets start time or intra-day
    /// recurrence, recurrence kind, repeat interval and once-date, then enables the schedule.
    /// Without a type, a start date alone makes a one-time schedule. Stop-after is applied in every
    /// case. Schedule fields set before an error stays set.
    /// </summary>
    public bool ApplySchedule(ScheduleSettings schedule, CommandOption scheduleType, CommandOption onceScheduleStartDate,
        CommandOption everyHoursFromCmbItem, CommandOption everyMinutesFromHour, CommandOption everyHoursFromHour,
        CommandOption eachHours, CommandOption scheduleWeeklyDay, CommandOption scheduleWeekNumberCmbItem,
        CommandOption scheduleDayOfMonthItem, CommandOption repeatEveryItem, CommandOption onceDateOnlyItem)
    {
        // When no type is given and no start date either, the recurrence part of schedule is left
        // unchanged.
        if (scheduleType.IsSpecified())
        {
            // Example: a start value of 14:30 gives Hour 14, Minutes 30 and Seconds 0, and turns
            // daily recurrence off.
            if (onceScheduleStartDate.IsSpecified())
            {
                schedule.DailyRecurrence = false;
                DateTime time = onceScheduleStartDate.ToDate();
                schedule.Hour = time.Hour;
                schedule.Minutes = time.Minute;
                schedule.Seconds = 0;
            }
            else if (!everyHoursFromCmbItem.IsSpecified() &&
                scheduleType.Value != Localization.StringTable.CachedString217() &&
                scheduleType.Value != Localization.StringTable.CachedString218())
            {
                // Reached when a type other than the two real-time values has neither a start time
                // nor a recurrence unit. The error message names the start-date option.
                MessageLog.WriteError(Localization.StringTable.CachedString219(), onceScheduleStartDate.Name);
                return false;
            }

            // The intra-day repeat block runs only when no fixed start time was given and a repeat
            // unit was.
            if (!onceScheduleStartDate.IsSpecified() && everyHoursFromCmbItem.IsSpecified())
            {
                if (everyMinutesFromHour.IsSpecified())
                {
                    string repeatUnit = everyHoursFromCmbItem.Value;
                    // Example: the first unit with a value of 2 gives a period of 120 minutes; the
                    // second unit with 15 gives 15. Any other unit is an error.
                    if (repeatUnit == Localization.StringTable.CachedString220())
                    {
                        int hour = 0;
                        hour = everyMinutesFromHour.GetIntValue();
                        schedule.DailyRecurrencePeriod = 60 * hour;
                    }
                    else if (repeatUnit == Localization.StringTable.CachedString221())
                    {
                        int minute = everyMinutesFromHour.GetIntValue();
                        schedule.DailyRecurrencePeriod = minute;
                    }
                    else
                    {
                        MessageLog.WriteError(Localization.StringTable.CachedString222());
                        return false;
                    }
                    schedule.DailyRecurrence = true;
                }
                else
                {
                    // Without a repeat amount, the unit alone only switches recurrence off and
                    // still sets the window below.
                    schedule.DailyRecurrence = false;
                }

                // Rejects a zero repeat amount. Example: the second unit with a value of 0 gives
                // period 0, so an error is logged and false is returned.
                if (schedule.DailyRecurrence == true && schedule.DailyRecurrencePeriod == 0)
                {
                    MessageLog.WriteError(Localization.StringTable.CachedString223());
                    return false;
                }

                // Default window is the whole day. Only hours and minutes are copied below, so the
                // 59 seconds of the till value are dropped and the stored end is 23:59.
                TimeSpan from = new TimeSpan(0, 0, 0, 0);
                TimeSpan till = new TimeSpan(0, 23, 59, 59);

                if (everyHoursFromHour.IsSpecified())
                {
                    // TimeSpan.Parse throws FormatException on malformed text, and this method
                    // does not catch it. Example: 8:30 gives from-hour 8 and from-minutes 30.
                    from = TimeSpan.Parse(everyHoursFromHour.Value);
                }

                if (eachHours.IsSpecified())
                {
                    till = TimeSpan.Parse(eachHours.Value);
                }

                // Days and seconds in the parsed spans are discarded; only the Hours and Minutes
                // components are stored.
                schedule.DailyFromHour = from.Hours;
                schedule.DailyFromMinutes = from.Minutes;
                schedule.DailyTillHour = till.Hours;
                schedule.DailyTillMinutes = till.Minutes;
            }

            // An unmatched type value leaves RecurType unchanged but still reaches Enabled = true
            // below.
            string scheduleTypeValue = scheduleType.Value;

            if (scheduleTypeValue == Localization.StringTable.CachedString224())
            {
                schedule.RecurType = RecurType.Daily;
            }
            else if (scheduleTypeValue == Localization.StringTable.CachedString225())
            {
                schedule.RecurType = RecurType.Weekly;

                // Each day is checked with Contains, so one value can select several days. The
                // list is always built in Sunday-to-Saturday order, whatever order the input uses,
                // and holds no duplicates.
                List<DayOfWeek> weekDays = new List<DayOfWeek>();

                // If the option is given but contains none of the day keywords, WeekDays becomes
                // an empty list.
                if (scheduleWeeklyDay.IsSpecified())
                {
                    if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString229()))
                    {
                        weekDays.Add(DayOfWeek.Sunday);
                    }

                    if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString230()))
                    {
                        weekDays.Add(DayOfWeek.Monday);
                    }

                    if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString231()))
                    {
                        weekDays.Add(DayOfWeek.Tuesday);
                    }

                    if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString232()))
                    {
                        weekDays.Add(DayOfWeek.Wednesday);
                    }

                    if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString233()))
                    {
                        weekDays.Add(DayOfWeek.Thursday);
                    }

                    if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString234()))
                    {
                        weekDays.Add(DayOfWeek.Friday);
                    }

                    if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString235()))
                    {
                        weekDays.Add(DayOfWeek.Saturday);
                    }
                }
                else
                {
                    // An absent day option means every day of the week.
                    weekDays.Add(DayOfWeek.Sunday);
                    weekDays.Add(DayOfWeek.Monday);
                    weekDays.Add(DayOfWeek.Tuesday);
                    weekDays.Add(DayOfWeek.Wednesday);
                    weekDays.Add(DayOfWeek.Thursday);
                    weekDays.Add(DayOfWeek.Friday);
                    weekDays.Add(DayOfWeek.Saturday);
                }

                schedule.WeekDays = weekDays;
            }
            else if (scheduleTypeValue == Localization.StringTable.CachedString226())
            {
                schedule.RecurType = RecurType.Monthly;

                // Only one day is kept. When the value contains several day keywords, the earliest
                // in Sunday-to-Saturday order wins. With no match, DayOfWeek keeps its previous
                // value.
                if (scheduleWeeklyDay.IsSpecified())
                {
                    if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString229()))
                    {
                        schedule.DayOfWeek = DayOfWeek.Sunday;
                    }
                    else if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString230()))
                    {
                        schedule.DayOfWeek = DayOfWeek.Monday;
                    }
                    else if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString231()))
                    {
                        schedule.DayOfWeek = DayOfWeek.Tuesday;
                    }
                    else if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString232()))
                    {
                        schedule.DayOfWeek = DayOfWeek.Wednesday;
                    }
                    else if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString233()))
                    {
                        schedule.DayOfWeek = DayOfWeek.Thursday;
                    }
                    else if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString234()))
                    {
                        schedule.DayOfWeek = DayOfWeek.Friday;
                    }
                    else if (scheduleWeeklyDay.Value.Contains(Localization.StringTable.CachedString235()))
                    {
                        schedule.DayOfWeek = DayOfWeek.Saturday;
                    }
                }

                // Unlike the day checks, week numbers need a whole-value match, ignoring case. An
                // unknown value leaves WeekNumber as it was.
                if (scheduleWeekNumberCmbItem.IsSpecified())
                {
                    if (scheduleWeekNumberCmbItem.Value.Equals(Localization.StringTable.CachedString236(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        schedule.WeekNumber = WeekNumber.First;
                    }
                    else if (scheduleWeekNumberCmbItem.Value.Equals(Localization.StringTable.CachedString237(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        schedule.WeekNumber = WeekNumber.Second;
                    }
                    else if (scheduleWeekNumberCmbItem.Value.Equals(Localization.StringTable.CachedString238(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        schedule.WeekNumber = WeekNumber.Third;
                    }
                    else if (scheduleWeekNumberCmbItem.Value.Equals(Localization.StringTable.CachedString239(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        schedule.WeekNumber = WeekNumber.Fourth;
                    }
                    else if (scheduleWeekNumberCmbItem.Value.Equals(Localization.StringTable.CachedString240(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        schedule.WeekNumber = WeekNumber.Penultimate;
                    }
                    else if (scheduleWeekNumberCmbItem.Value.Equals(Localization.StringTable.CachedString241(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        schedule.WeekNumber = WeekNumber.Last;
                    }
                }

                // Taken as given, without the 1 to 31 check applied to the day-of-month type
                // below.
                if (scheduleDayOfMonthItem.IsSpecified())
                {
                    schedule.DayOfMonth = scheduleDayOfMonthItem.GetIntValue();
                }
            }
            else if (scheduleTypeValue == Localization.StringTable.CachedString227())
            {
                schedule.RecurType = RecurType.Yearly;
            }
            else if (scheduleTypeValue == Localization.StringTable.CachedString228())
            {
                // This type requires a day option; it accepts two keywords or an integer.
                schedule.RecurType = RecurType.DayOfMonth;
                if (!scheduleDayOfMonthItem.IsSpecified())
                {
                    MessageLog.WriteError(Localization.StringTable.CachedString242());
                    return false;
                }

                int monthlyDayOfMonth;
                // The input is lower-cased before comparison, so these keywords match
                // case-insensitively only if the table strings are lower case.
                if (scheduleDayOfMonthItem.Value.ToLowerInvariant() == Localization.StringTable.CachedString243())
                {
                    monthlyDayOfMonth = 1;
                }
                else if (scheduleDayOfMonthItem.Value.ToLowerInvariant() == Localization.StringTable.CachedString244())
                {
                    // int.MaxValue serves as a marker here and is exempted from the range check
                    // below.
                    monthlyDayOfMonth = int.MaxValue;
                }
                else
                {
                    try
                    {
                        // GetIntValue may throw on non-numeric text; the catch turns that into a
                        // logged error and a false result.
                        monthlyDayOfMonth = scheduleDayOfMonthItem.GetIntValue();
                    }
                    catch (Exception)
                    {
                        MessageLog.WriteError(Localization.StringTable.CachedString245());
                        return false;
                    }
                }

                // Example: 15 is stored; 0 or 32 fails; int.MaxValue from the keyword passes.
                if (monthlyDayOfMonth < 1 || monthlyDayOfMonth > 31)
                {
                    if (monthlyDayOfMonth != int.MaxValue)
                    {
                        MessageLog.WriteError(Localization.StringTable.CachedString245());
                        return false;
                    }
                }

                schedule.DayOfMonth = monthlyDayOfMonth;
            }
            else if (scheduleTypeValue == Localization.StringTable.CachedString217() ||
                scheduleTypeValue == Localization.StringTable.CachedString218())
            {
                // Either of the two real-time values selects RealTime. These are the same two
                // values that are exempt from the start-time requirement above.
                schedule.RecurType = RecurType.RealTime;
            }

            // The five calendar types accept a repeat interval and a once-date; real-time and
            // unmatched types skip both.
            if (scheduleTypeValue == Localization.StringTable.CachedString224() ||
                scheduleTypeValue == Localization.StringTable.CachedString225() ||
                scheduleTypeValue == Localization.StringTable.CachedString226() ||
                scheduleTypeValue == Localization.StringTable.CachedString227() ||
                scheduleTypeValue == Localization.StringTable.CachedString228())
            {
                if (repeatEveryItem.IsSpecified())
                {
                    int repeatInt;

                    try
                    {
                        repeatInt = repeatEveryItem.GetIntValue();
                    }
                    catch (Exception)
                    {
                        MessageLog.WriteError(Localization.StringTable.CachedString246());
                        return false;
                    }

                    // Accepts 1 to 31 inclusive. Example: 0 or 32 logs the same error as a
                    // non-numeric value.
                    if (repeatInt < 1 || repeatInt > 31)
                    {
                        MessageLog.WriteError(Localization.StringTable.CachedString246());
                        return false;
                    }

                    schedule.RepeatEvery = repeatInt;
                }

                if (onceDateOnlyItem.IsSpecified())
                {
                    schedule.OnceDate = onceDateOnlyItem.ToDate();
                }
            }

            // Set for any specified type, including one that matched no branch above.
            schedule.Enabled = true;
        }
        else if (onceScheduleStartDate.IsSpecified())
        {
            // A start date without a type gives a one-time schedule; the hour fields set in the
            // typed branch are not written here.
            schedule.RecurType = RecurType.Once;
            schedule.OnceDate = onceScheduleStartDate.ToDate();
            schedule.Enabled = true;
        }

        // Runs whether or not a schedule was configured above. StopAfterSetting exists once
        // AddPlanOptions has run.
        if (this.StopAfterSetting != null && this.StopAfterSetting.IsSpecified())
        {
            // Example: 2:30 gives 2 hours and 30 minutes. A value of 2 has one token and fails;
            // 1:2:3 uses only its first two parts.
            string[] tokens = this.StopAfterSetting.Value.Split(':');
            if (tokens.Count() < 2)
            {
                MessageLog.WriteError(Localization.StringTable.CachedString247());
                return false;
            }

            int hours;
            if (!int.TryParse(tokens[0], out hours))
            {
                MessageLog.WriteError(Localization.StringTable.CachedString247());
                return false;
            }

            int minutes;
            if (!int.TryParse(tokens[1], out minutes))
            {
                MessageLog.WriteError(Localization.StringTable.CachedString247());
                return false;
            }

            // The TimeSpan constructor normalises overflowing minutes. Example: 1:90 becomes 2
            // hours 30 minutes.
            schedule.StopAfter = new TimeSpan(hours, minutes, 0);
        }

        return true;
    }

    /// <summary>
    /// Creates the schedule options and returns them through out parameters, registering each with
    /// the output writer. Option names are formatted with actionName, so calling it for different
    /// actions gives distinct names. The out order differs from ApplySchedule's parameter order, so
    /// callers must match the options by name.
    /// </summary>
    public void AddReportSettings(out CommandOption scheduleType, out CommandOption onceScheduleStartDate, out CommandOption everyMinutesFromHour,
        out CommandOption everyHoursFromCmbItem, out CommandOption everyHoursFromHour, out CommandOption eachHours,
        out CommandOption everyDayOfWeek, out CommandOption scheduleWeeklyDay, out CommandOption scheduleWeekNumberCmbItem,
        out CommandOption scheduleDayOfMonthItem, out CommandOption repeatEveryItem, string actionName = "")
    {
        string fileTimeDescription;
        // Two specific action names select a different description word; any other action,
        // including the empty default, uses the default action name.
        if (actionName == Localization.StringTable.CachedString248() || actionName == Localization.StringTable.CachedString249())
        {
            fileTimeDescription = Localization.StringTable.CachedString250();
        }
        else
        {
            fileTimeDescription = Localization.StringTable.DefaultActionName();
        }

        scheduleType = new CommandOption(String.Format(Localization.StringTable.CachedString251(), actionName),
            Localization.StringTable.CachedString252() + fileTimeDescription + Localization.StringTable.CachedString253(),
            Localization.StringTable.CachedString254());
        base.GetOutputWriter().Add(scheduleType);

        // The help text includes the current date and time at the moment the option is created,
        // not when the help is shown.
        onceScheduleStartDate = new CommandOption(String.Format(Localization.StringTable.CachedString255(), actionName),
            String.Format(Localization.StringTable.CachedString256(), fileTimeDescription, actionName,
                DateTime.Now.ToShortDateString() + Localization.StringTable.CachedString257() + DateTime.Now.ToShortTimeString(),
                DateTime.Now.ToShortTimeString()));
        base.GetOutputWriter().Add(onceScheduleStartDate);

        everyMinutesFromHour = new CommandOption(String.Format(Localization.StringTable.CachedString258(), actionName),
            Localization.StringTable.CachedString259() + fileTimeDescription + Localization.StringTable.CachedString260());
        base.GetOutputWriter().Add(everyMinutesFromHour);

        everyHoursFromCmbItem = new CommandOption(String.Format(Localization.StringTable.CachedString261(), actionName),
            String.Format(Localization.StringTable.CachedString262(), fileTimeDescription));
        base.GetOutputWriter().Add(everyHoursFromCmbItem);

        everyHoursFromHour = new CommandOption(String.Format(Localization.StringTable.CachedString263(), actionName),
            Localization.StringTable.CachedString264(), Localization.StringTable.CachedString265());
        base.GetOutputWriter().Add(everyHoursFromHour);

        eachHours = new CommandOption(String.Format(Localization.StringTable.CachedString266(), actionName),
            Localization.StringTable.CachedString267() + fileTimeDescription + Localization.StringTable.CachedString268());
        base.GetOutputWriter().Add(eachHours);

        // ApplySchedule has no parameter for this option, so its value is not applied there.
        everyDayOfWeek = new CommandOption(String.Format(Localization.StringTable.CachedString269(), actionName),
            Localization.StringTable.CachedString267() + fileTimeDescription + Localization.StringTable.CachedString270());
        base.GetOutputWriter().Add(everyDayOfWeek);

        scheduleWeeklyDay = new CommandOption(String.Format(Localization.StringTable.CachedString271(), actionName),
            Localization.StringTable.CachedString252() + fileTimeDescription + Localization.StringTable.CachedString272(),
            Localization.StringTable.CachedString273());
        base.GetOutputWriter().Add(scheduleWeeklyDay);

        scheduleWeekNumberCmbItem = new CommandOption(String.Format(Localization.StringTable.CachedString274(), actionName),
            Localization.StringTable.CachedString252() + fileTimeDescription + Localization.StringTable.CachedString275());
        base.GetOutputWriter().Add(scheduleWeekNumberCmbItem);

        scheduleDayOfMonthItem = new CommandOption(String.Format(Localization.StringTable.CachedString276(), actionName),
            Localization.StringTable.CachedString252() + fileTimeDescription + Localization.StringTable.CachedString277(),
            Localization.StringTable.CachedString278());
        base.GetOutputWriter().Add(scheduleDayOfMonthItem);

        repeatEveryItem = new CommandOption(String.Format(Localization.StringTable.CachedString279(), actionName),
            Localization.StringTable.CachedString252() + fileTimeDescription + Localization.StringTable.CachedString280());
        base.GetOutputWriter().Add(repeatEveryItem);
    }

    /// <summary>
    /// Maps the stored fields onto ApplySchedule's parameters: DailyTime is the start date,
    /// DailyRecurrence the repeat unit, DailyPeriod the repeat amount, DailyFrom and DailyTill the
    /// window, and OnceDate the once-date. These fields and Plan must be set before the call.
    /// </summary>
    protected internal bool ApplyScheduleSettings()
    {
        bool result = this.ApplySchedule(this.Plan.Schedule, this.ScheduleTypeSetting, this.DailyTimeSetting, this.DailyRecurrenceSetting,
            this.DailyPeriodSetting, this.DailyFromSetting, this.DailyTillSetting, this.WeekDaysSetting, this.WeekNumberSetting,
            this.DayOfMonthSetting, this.RepeatEverySetting, this.OnceDateSetting);
        return result;
    }
}
