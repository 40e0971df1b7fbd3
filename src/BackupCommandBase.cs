/*
 * Builds the backup command's options for encryption, storage class, scheduling, pre and post
 * actions and retention, then reads the user's values into the current backup plan. The Add
 * methods create each CommandOption and register it with the output writer; some are registered
 * only when product resources allow them and the account mode is Mbs. ValidateStorageClassOptions
 * checks the storage choices against the selected account's cloud type. The Apply methods then
 * copy the specified values onto Plan and log each change, and most options leave the plan as it
 * was when not given. The Add methods must run before validation or any Apply method, because
 * those read the option fields without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Base;
using TorbeRo.Base.Encryption;
using TorbeRo.S3Client.S3;

/// <summary>
/// Fields such as EncryptionPasswordOption, RetentionSetting, DestinationSetting and the schedule
/// settings are not declared in this class and come from its base types.
/// </summary>
public class BackupCommandBase : PlanSettingsBase
{
    /// <summary>
    /// The protected option fields stay null until AddEncryptionAndStorageOptions runs, and derived
    /// commands may read them directly.
    /// </summary>
    protected CommandOption CompressionToggle;
    protected CommandOption ExtraOption;
    protected CommandOption EncryptionToggle;
    protected CommandOption ServerSideEncryptionToggle;
    protected CommandOption StandardIaToggle;
    protected CommandOption OneZoneIaToggle;
    protected CommandOption StorageClassChoice;
    /// <summary>
    /// The retention fields are private and set only by AddBackupPlanOptions, so
    /// ApplyRetentionSettings needs that method to have run first.
    /// </summary>
    private CommandOption useDefaultRetentionToggle;
    private CommandOption retentionByAgeOption;
    private CommandOption retentionVersionsOption;
    private CommandOption deleteLastVersionToggle;
    private CommandOption retentionDelayOption;
    protected CommandOption SavePlanInCloudToggle;

    // ===============================================
    //  CONTROLS CREATION
    // ===============================================
    public void AddEncryptionAndStorageOptions()
    {
        // One factory supplies the compression, encryption, password, SSE and both IA toggle
        // options; only the storage class option is built directly.
        PlanFactory factory = new PlanFactory();

        CompressionToggle = factory.GetPlanTemplate(PlanFactory.PlanKind.Copy);
        GetOutputWriter().Add(CompressionToggle);

        EncryptionToggle = factory.GetPlanTemplate(PlanFactory.PlanKind.Default);
        GetOutputWriter().Add(EncryptionToggle);

        EncryptionPasswordOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Restore);
        EncryptionPasswordOption.SetMasked(true);
        GetOutputWriter().Add(EncryptionPasswordOption);

        ServerSideEncryptionToggle = factory.GetPlanTemplate(PlanFactory.PlanKind.Sync);
        // All options are created whether or not they are added, so the IsSpecified checks later never
        // meet a null field. They are added only when the product allows them and the account mode
        // is Mbs.
        if (TorbeRo.Backup.Product.Resources.AllowSSE && GetAccountMode() == CommandBase.AccountMode.Mbs)
            GetOutputWriter().Add(ServerSideEncryptionToggle);

        StandardIaToggle = factory.GetPlanTemplate(PlanFactory.PlanKind.Archive);
        // Both IA toggles are hidden but are still registered under the same product and Mbs
        // conditions as the storage class option, and ValidateStorageClassOptions and
        // ApplyEncryptionAndStorageSettings still read them.
        StandardIaToggle.SetVisible(false);
        if (TorbeRo.Backup.Product.Resources.AllowStandardIA && GetAccountMode() == CommandBase.AccountMode.Mbs)
            GetOutputWriter().Add(StandardIaToggle);

        OneZoneIaToggle = factory.GetPlanTemplate(PlanFactory.PlanKind.Scheduled);
        OneZoneIaToggle.SetVisible(false);
        // One Zone-IA registration is gated by the same AllowStandardIA flag as Standard-IA, not
        // by a flag of its own.
        if (TorbeRo.Backup.Product.Resources.AllowStandardIA && GetAccountMode() == CommandBase.AccountMode.Mbs)
            GetOutputWriter().Add(OneZoneIaToggle);

        // The option's value list is the display names of all entries in StorageClassNames, joined
        // by the list separator; these are the same names ValidateStorageClassOptions matches
        // against.
        StorageClassChoice = new CommandOption(StringTable.StorageClassOptionName(), StringTable.StorageClassOptionDescription(), string.Join(StringTable.ListSeparator(), StorageClassNames.Select(cls => cls.Value)));
        if (TorbeRo.Backup.Product.Resources.AllowStandardIA && GetAccountMode() == CommandBase.AccountMode.Mbs)
            GetOutputWriter().Add(StorageClassChoice);
    }

    /// <summary>
    /// AddEncryptionAndStorageOptions must run first so the shared option fields exist before the rest are
    /// added.
    /// </summary>
    public void AddBackupPlanOptions()
    {
        // Besides creating the shared fields, this call also registers the compression, encryption
        // and storage options, so callers of this method do not add them separately.
        AddEncryptionAndStorageOptions();

        SavePlanInCloudToggle = new CommandOption(StringTable.SavePlanInCloudOptionName(), StringTable.SavePlanInCloudDescription(), StringTable.YesNoValues());
        GetOutputWriter().Add(SavePlanInCloudToggle);

        // All eleven schedule fields are filled through out parameters, so AddReportSettings
        // assigns each of them rather than this method.
        AddReportSettings(out ScheduleTypeSetting, out DailyTimeSetting, out DayOfMonthSetting, out WeekDaysSetting, out WeekNumberSetting,
                          out DailyFromSetting, out DailyTillSetting, out DailyRecurrenceSetting, out DailyPeriodSetting, out RepeatEverySetting,
                          out OnceDateSetting, StringTable.ScheduleDescription());

        // base controls
        base.AddReportLogSettings(CommandBase.ToggleState.Disabled);
        // Both base option groups are added with the Disabled toggle state; ApplyActionSettings
        // later calls ApplyNotificationSettings to read the notification options.
        base.AddNotificationSettings(CommandBase.ToggleState.Disabled);

        // retention policy
        useDefaultRetentionToggle = new CommandOption(StringTable.UseDefaultRetentionOptionName(), StringTable.UseDefaultRetentionDescription(), StringTable.YesNoValues());
        // When this toggle is absent, ApplyRetentionSettings works out the default-retention flag
        // from whether the age or version options were given.
        GetOutputWriter().Add(useDefaultRetentionToggle);

        // Age and delay take values from the same period list, and both are later parsed as time
        // spans.
        retentionByAgeOption = new CommandOption(StringTable.RetentionByAgeOptionName(), StringTable.RetentionByAgeDescription(), StringTable.PeriodValues());
        GetOutputWriter().Add(retentionByAgeOption);

        retentionVersionsOption = new CommandOption(StringTable.RetentionVersionsOptionName(), StringTable.RetentionVersionsDescription(), StringTable.RetentionVersionsValues());
        GetOutputWriter().Add(retentionVersionsOption);

        // This toggle is read only when the age option is also specified, and its value is stored
        // inverted.
        deleteLastVersionToggle = new CommandOption(StringTable.DeleteLastVersionOptionName(), StringTable.DeleteLastVersionDescription(), StringTable.YesNoValues());
        GetOutputWriter().Add(deleteLastVersionToggle);

        retentionDelayOption = new CommandOption(StringTable.RetentionDelayOptionName(), StringTable.RetentionDelayDescription(), StringTable.PeriodValues());
        GetOutputWriter().Add(retentionDelayOption);

        GetOutputWriter().SetRequiredList(false);

        ForceMissedScheduleSetting = new CommandOption(StringTable.ForceMissedScheduleOptionName(), StringTable.ForceMissedScheduleDescription(), StringTable.ForceMissedScheduleValues());
        GetOutputWriter().Add(ForceMissedScheduleSetting);
    }
    // ===============================================
    //  END CONTROLS CREATION
    // ===============================================


    // ===============================================
    // READ VALUES/ACTIONS FROM INPUTS
    // ===============================================
    public bool ValidateStorageClassOptions()
    {
        // standard-IA
        if (StandardIaToggle.IsSpecified() && !StandardIaToggle.IsBooleanValue())
        {
            // Each failed check writes an error and returns false at once, so the later checks and
            // the account lookup are skipped.
            MessageLog.WriteError(StringTable.InvalidStandardIaValue());
            return false;
        }
        // one zone-IA
        if (OneZoneIaToggle.IsSpecified() && !OneZoneIaToggle.IsBooleanValue())
        {
            MessageLog.WriteError(StringTable.InvalidOneZoneIaValue());
            return false;
        }
        // This only fails when both toggles are yes. Any other pair is allowed and settled by the
        // order in ApplyEncryptionAndStorageSettings.
        if (StandardIaToggle.IsSpecified() && OneZoneIaToggle.IsSpecified() &&
            StandardIaToggle.GetBoolValue() == OneZoneIaToggle.GetBoolValue() && StandardIaToggle.GetBoolValue())
        {
            MessageLog.WriteError(StringTable.StorageClassConflict());
            return false;
        }

        // storage class
        if (StorageClassChoice.IsSpecified())
        {
            // The account is looked up by display name and then by ID. When both options are given
            // the ID lookup wins, and if that finds nothing the account is null even if the name
            // matched.
            BaseConnection account = null;
            if (AccountNameOption.IsSpecified())
                account = EngineSettings.Instance.Accounts.FirstOrDefault(acc => acc.DisplayName.Equals(AccountNameOption.GetValue()));
            if (AccountIdOption.IsSpecified())
                account = EngineSettings.Instance.Accounts.FirstOrDefault(acc => acc.AccountID.Equals(AccountIdOption.GetValue()));

            // With neither the name nor the ID option given, the account stays null and the
            // storage class is rejected with an account error.
            if (account == null)
            {
                MessageLog.WriteError(StringTable.AccountNotFound());
                return false;
            }

            switch (account.GetSettings().CloudType)
            {
                case CloudType.AmazonS3:
                case CloudType.AmazonS3Managed:
                    // Both sides are compared after ToLower, so the case of the typed name does
                    // not matter.
                    var storageClass = StorageClassNames.FirstOrDefault(cls => cls.Value.ToLower() == StorageClassChoice.GetValue().ToLower());
                    // FirstOrDefault on a dictionary returns a default KeyValuePair when nothing
                    // matches, so a zero-valued key marks a name that is not in the table.
                    if (storageClass.Key == default(StorageClass))
                    {
                        MessageLog.WriteError(string.Format(StringTable.UnsupportedStorageClass(), string.Join(StringTable.ListSeparator(), StorageClassNames.Select(cls => cls.Value))));
                        return false;
                    }
                    break;
                // Any cloud type other than the two Amazon S3 kinds refuses a storage class.
                default:
                    MessageLog.WriteError(StringTable.StorageClassNotSupported());
                    return false;
            }
        }
        // Validation also passes when StorageClassChoice is absent, and then no account is looked
        // up.
        return true;
    }

    public bool ApplyEncryptionAndStorageSettings()
    {
        // The cast throws if Plan is not a BaseBackupPlan. Both plan and Plan refer to the same
        // object, so writes through either reach the same plan.
        BaseBackupPlan plan = (BaseBackupPlan)Plan;

        // encryption algorithm
        if (EncryptionToggle.IsSpecified())
        {
            // IsOneOf checks the text against the EncryptionNames list first; only after that is
            // the text split into an algorithm name and a key length.
            if (EncryptionToggle.IsOneOf(EncryptionNames, true))
            {
                foreach (EncryptionAlgorithm encAlg in Enum.GetValues(typeof(EncryptionAlgorithm)))
                {
                    // The first enum value whose name starts the text, ignoring case, wins. Enum
                    // order therefore decides between names that share a leading part.
                    string algName = encAlg == EncryptionAlgorithm.TripleDES ? StringTable.TripleDesName() : encAlg.ToString();
                    if (EncryptionToggle.GetValue().IndexOf(algName, StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        // The algorithm is stored before the key length and password are checked,
                        // so a false return below can leave it already changed.
                        plan.EncryptionAlgorithm = encAlg;
                        // The text after the algorithm name must parse as a whole integer. Once a
                        // name has matched, a failed parse returns false without trying the
                        // remaining enum values.
                        string keyLengthText = EncryptionToggle.GetValue().Substring(algName.Length);
                        int keyLength;
                        if (int.TryParse(keyLengthText, out keyLength))
                        {
                            // TripleDES lengths are converted with integer arithmetic, for example
                            // 168 * 64 / 56 = 192 and 112 * 64 / 56 = 128. Other algorithms keep
                            // the parsed number unchanged.
                            if (encAlg == EncryptionAlgorithm.TripleDES)
                                plan.EncryptionKeySize = keyLength * 64 / 56;
                            else
                                plan.EncryptionKeySize = keyLength;
                            WriteFormatted(StringTable.LogEncryptionAlgorithm(), plan.EncryptionAlgorithm, plan.EncryptionKeySize);

                            // password
                            if (EncryptionPasswordOption.IsSpecified())
                            {
                                // A password option given with an empty value fails here; a
                                // password option not given at all fails just after this block,
                                // with a different error.
                                if (string.IsNullOrEmpty(EncryptionPasswordOption.GetValue()))
                                {
                                    MessageLog.WriteError(StringTable.EmptyEncryptionPassword());
                                    return false;
                                }
                                Plan.EncryptionPassword = EncryptionPasswordOption.GetValue();
                                Plan.UseEncryption = true;
                                WriteMessage(StringTable.LogEncryptionPasswordSet());
                                // The break leaves the enum loop after the first success. If no
                                // enum value matches the text, the loop ends without touching the
                                // plan and the method carries on.
                                break;
                            }
                            MessageLog.WriteError(StringTable.EncryptionPasswordRequired());
                            return false;
                        }
                        MessageLog.WriteError(StringTable.InvalidEncryptionKeyLength(), EncryptionToggle.GetValue());
                        return false;
                    }
                }
            }
            else
            {
                MessageLog.WriteError(StringTable.InvalidEncryptionAlgorithm(), EncryptionToggle.GetValue());
                return false;
            }
        }

        // This must stay after the encryption block so that, when both conditions hold, encryption
        // is switched off even if it was just enabled. If IsEditMode() returns false,
        // DestinationSetting is not checked.
        if (IsEditMode() && DestinationSetting.IsSpecified())
        {
            Plan.UseEncryption = false;
            WriteMessage(StringTable.LogEncryptionDisabled());
        }

        // use SSE
        if (ServerSideEncryptionToggle.IsSpecified())
        {
            plan.UseServerSideEncryption = ServerSideEncryptionToggle.GetBoolValue();
            WriteFormatted(StringTable.LogServerSideEncryption(), plan.UseServerSideEncryption.ToString());
        }

        // use Standard-Infrequent Access
        if (StandardIaToggle.IsSpecified())
        {
            // No selects STANDARD rather than leaving the class unchanged, so a plain no still
            // resets the class.
            plan.StorageClass = StandardIaToggle.GetBoolValue() ? StorageClass.STANDARD_IA : StorageClass.STANDARD;
            WriteFormatted(StringTable.LogStorageClass(), plan.StorageClass == StorageClass.STANDARD_IA ? StringTable.StandardIaLabel() : StringTable.StandardName());
        }

        // use One Zone-Infrequent Access
        if (OneZoneIaToggle.IsSpecified())
        {
            // Example: Standard-IA yes with One Zone-IA no passes validation and sets STANDARD_IA
            // above, then this line resets the class to STANDARD. A named StorageClassChoice below
            // overrides both toggles.
            plan.StorageClass = OneZoneIaToggle.GetBoolValue() ? StorageClass.ONEZONE_IA : StorageClass.STANDARD;
            WriteFormatted(StringTable.LogStorageClass(), plan.StorageClass == StorageClass.ONEZONE_IA ? StringTable.OneZoneIaLabel() : StringTable.StandardName());
        }

        // storage class by name
        if (StorageClassChoice.IsSpecified())
        {
            // This relies on ValidateStorageClassOptions having already accepted the name. An unmatched name
            // gives the enum's zero value, and the indexer below throws if that key is not in the
            // table.
            var storageClass = StorageClassNames.FirstOrDefault(cls => cls.Value.ToLower() == StorageClassChoice.GetValue().ToLower());

            // The key of the entry whose name matched, ignoring case, is stored, and the log reads
            // that entry's display name back from the same table.
            plan.StorageClass = storageClass.Key;
            WriteFormatted(StringTable.LogStorageClass(), StorageClassNames[storageClass.Key]);
        }

        // use compression
        if (CompressionToggle.IsSpecified())
        {
            plan.UseCompression = CompressionToggle.GetBoolValue();
            WriteMessage(string.Format(StringTable.LogCompression(), plan.UseCompression));
        }

        // The SSE, storage class and compression steps never return false, so reaching this point
        // means the encryption block passed.
        return true;
    }

    protected bool ApplyActionSettings()
    {
        // In create mode a specified RetentionSetting always turns SyncBeforeRun on, whatever its
        // value. In edit mode the option's boolean value is used, and in any other mode nothing
        // changes.
        if (RetentionSetting.IsSpecified() && IsCreateMode())
        {
            Plan.SyncBeforeRun = true;
        }

        if (RetentionSetting.IsSpecified() && IsEditMode())
        {
            Plan.SyncBeforeRun = RetentionSetting.GetBoolValue();
        }

        if (SavePlanInCloudToggle.IsSpecified())
        {
            Plan.SavePlanInCloud = SavePlanInCloudToggle.GetBoolValue();
        }

        // PRE-COMMAND
        if (SuccessLogSetting.IsSpecified())
        {
            // Each run builds a new pre action, replacing any earlier one, and uses
            // SuccessLogSetting's value as the full command line.
            Plan.Actions.Pre = new BackupActionPre();
            Plan.Actions.Pre.Enabled = true;
            Plan.Actions.Pre.FullCommandLine = SuccessLogSetting.GetValue();

            // TerminateOnFailure defaults to true and is the inverse of SuccessLogPathSetting, for
            // example yes there gives TerminateOnFailure false. When the command is absent, an
            // existing pre action is kept but disabled.
            bool terminateValue = true;
            if (SuccessLogPathSetting.IsSpecified())
                terminateValue = !SuccessLogPathSetting.GetBoolValue();
            Plan.Actions.Pre.TerminateOnFailure = terminateValue;
        }
        else if (Plan.Actions.Pre != null)
            Plan.Actions.Pre.Enabled = false;

        // POST-COMMAND
        if (ErrorLogSetting.IsSpecified())
        {
            // The post action is rebuilt in the same way from ErrorLogSetting's value, replacing
            // any earlier one.
            Plan.Actions.Post = new BackupActionPost();
            Plan.Actions.Post.Enabled = true;
            Plan.Actions.Post.FullCommandLine = ErrorLogSetting.GetValue();

            // Unlike the pre action, this flag defaults to false and copies ErrorLogPathSetting
            // without inversion.
            bool runOnFailValue = false;
            if (ErrorLogPathSetting.IsSpecified())
                runOnFailValue = ErrorLogPathSetting.GetBoolValue();
            Plan.Actions.Post.RunOnBackupFailure = runOnFailValue;
        }
        else if (Plan.Actions.Post != null)
            Plan.Actions.Post.Enabled = false;

        // Notification settings are applied after both actions, and no step in this method returns
        // false.
        ApplyNotificationSettings();

        return true;
    }

    public bool ApplyRetentionSettings()
    {
        BaseBackupPlan plan = (BaseBackupPlan)Plan;
        // The method returns false only when Plan is null; a Plan of another type makes the cast
        // above throw before this check.
        if (plan == null)
            return false;

        if (retentionByAgeOption.IsSpecified())
        {
            // When parsing fails, nothing is written to the plan here and the method carries on.
            if (retentionByAgeOption.TryParseTimeSpan(true))
            {
                plan.RetentionTime = retentionByAgeOption.GetTimeSpan();
                // TimeSpan.MaxValue is logged as the forever text instead of its numeric form.
                WriteFormatted(StringTable.LogRetentionByAge(), plan.RetentionTime == TimeSpan.MaxValue ? StringTable.RetentionForever() : plan.RetentionTime.ToString());
            }
            if (deleteLastVersionToggle.IsSpecified())
            {
                // The value is stored inverted, so yes on the toggle sets
                // RetentionDeleteLastVersion to false. Because it is read only inside the age
                // block, the toggle is ignored when no age is given.
                plan.RetentionDeleteLastVersion = !deleteLastVersionToggle.GetBoolValue();
            }
        }

        // retention delay
        if (retentionDelayOption.IsSpecified() && retentionDelayOption.TryParseTimeSpan(true))
        {
            // The delay is applied independently of the age option, and a value that does not
            // parse is skipped here.
            plan.RetentionDelay = retentionDelayOption.GetTimeSpan();
            WriteFormatted(StringTable.LogRetentionDelay(), plan.RetentionDelay == TimeSpan.MaxValue ? StringTable.RetentionDelayForever() : plan.RetentionDelay.ToString());
        }

        // number of versions
        if (retentionVersionsOption.IsSpecified())
        {
            // The no-delete word, compared ignoring case, stores int.MaxValue as an unlimited
            // version count. Any other text must parse as an integer; otherwise ReportInvalid runs
            // and the method still returns true.
            if (string.Compare(retentionVersionsOption.GetValue(), StringTable.NoDeleteValue(), true) == 0)
            {
                plan.RetentionNumberOfVersions = int.MaxValue;
                WriteMessage(StringTable.LogRetentionNoDelete());
            }
            else if (retentionVersionsOption.TryParseInt())
            {
                plan.RetentionNumberOfVersions = retentionVersionsOption.GetIntValue();
                WriteFormatted(StringTable.LogRetentionVersions(), plan.RetentionNumberOfVersions);
            }
            else
                retentionVersionsOption.ReportInvalid();
        }

        // Example: with no toggle, age or version option, defaults are used; with only a version
        // count, defaults are off. The delay option does not count here. When the toggle is given,
        // its value alone decides.
        if (!useDefaultRetentionToggle.IsSpecified())
        {
            plan.RetentionUseDefaultSettings = !retentionByAgeOption.IsSpecified() && !retentionVersionsOption.IsSpecified();
        }
        else
        {
            plan.RetentionUseDefaultSettings = useDefaultRetentionToggle.GetBoolValue();
        }

        // A bad age, delay or version value never makes this method return false.
        return true;
    }

    public void StartPlanIfEnabled(CommandOption option)
    {
        // Only whether the option was given is checked; its value is never read.
        if (option.IsSpecified())
        {
            Plan.Start(false, false);
            WriteMessage(StringTable.LogPlanSaved());
            WriteMessage(StringTable.LogPlanStarted());
        }
    }
    // ===============================================
    //  END READ VALUES/ACTIONS FROM INPUTS
    // ===============================================

    public string[] EncryptionNames = new string[]{
        StringTable.EncryptionChoice1(), StringTable.EncryptionChoice2(), StringTable.EncryptionChoice3(),
        StringTable.EncryptionChoice4(), StringTable.EncryptionChoice5(), StringTable.EncryptionChoice6(),
        StringTable.EncryptionChoice7(), StringTable.EncryptionChoice8(), StringTable.EncryptionChoice9(),
        StringTable.EncryptionChoice10(), StringTable.EncryptionChoice11(), StringTable.EncryptionChoice12(),
        StringTable.EncryptionChoice13(), StringTable.EncryptionChoice14(), StringTable.EncryptionChoice15(),
        StringTable.EncryptionChoice16(), StringTable.EncryptionChoice17(), StringTable.EncryptionChoice18()
    };

    /// <summary>
    /// Maps six storage classes to their display names, and only these six can be chosen by name.
    /// The same table supplies the option's value list, the validation lookup and the logged names.
    /// </summary>
    protected readonly Dictionary<StorageClass, string> StorageClassNames = new Dictionary<StorageClass, string>() {
        { StorageClass.STANDARD, StringTable.StandardName() },
        { StorageClass.INTELLIGENT_TIERING, StringTable.IntelligentTieringName() },
        { StorageClass.STANDARD_IA, StringTable.StandardIaName() },
        { StorageClass.ONEZONE_IA, StringTable.OneZoneIaName() },
        { StorageClass.GLACIER, StringTable.GlacierName() },
        { StorageClass.DEEP_ARCHIVE, StringTable.DeepArchiveName() }
    };
}
