/*
 * Maps command-line options onto a restore plan, reaching the plan through GetRestorePlan, which
 * casts the inherited Plan. AddRestorePlanOptions must run first, since it creates the pointInTime
 * and deletePlan options that the apply and validate methods read. ApplyRestorePlanOptions copies
 * path, name, sync and delete settings according to create or edit mode, then returns the result
 * of ApplyPointInTime. ValidatePointInTime rejects exactly the point-in-time values
 * ApplyPointInTime would not accept, while the decryption and pre/post action methods always
 * return true.
 */
using System;
using App.Resources;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine.Plan;

public abstract class RestoreCommandBase : PlanSettingsBase
{
    #region methods

    protected CommandOption pointInTime;
    protected CommandOption deletePlan;

    /// <summary>
    /// The cast throws InvalidCastException when Plan is not a BaseRestorePlan, so a restore plan
    /// must be assigned before any apply method runs.
    /// </summary>
    protected internal BaseRestorePlan GetRestorePlan()
    {
        return (BaseRestorePlan) Plan;
    }

    public void AddRestorePlanOptions()
    {
        // The third argument is formatted from DateTime.Now at the moment the options are
        // registered, not when the command runs.
        pointInTime = new CommandOption(StringTable.CachedString512(), StringTable.CachedString513(), string.Format(StringTable.CachedString514(), DateTime.Now));
        pointInTime.GetAliases().Add(StringTable.CachedString515());
        GetOutputWriter().Add(pointInTime);

        PathOption = new CommandOption(StringTable.PathName(), StringTable.CachedString516());
        GetOutputWriter().Add(PathOption);

        deletePlan = new CommandOption(StringTable.CachedString517(), StringTable.CachedString518(), StringTable.CachedString418());
        deletePlan.GetAliases().Add(StringTable.CachedString519());
        GetOutputWriter().Add(deletePlan);
    }


    public bool ApplyRestorePlanOptions()
    {
        // The path is applied in both create and edit mode whenever it is given.
        if (PathOption.IsSpecified())
        {
            GetRestorePlan().RestoreSourcePrefix = PathOption.Value;
        }

        if (IsCreateMode())
        {
            if (ActiveSetting.IsSpecified())
            {
                GetRestorePlan().Name = ActiveSetting.Value;
            }

            // In create mode an absent option still sets an explicit value, so a new plan gets
            // SyncBeforeRun false and DeletePlan None rather than whatever the plan object held.
            if (!RetentionSetting.IsSpecified())
            {
                GetRestorePlan().SyncBeforeRun = false;
            }
            else
            {
                GetRestorePlan().SyncBeforeRun = RetentionSetting.GetBoolValue();
            }

            if (!deletePlan.IsSpecified())
            {
                GetRestorePlan().DeletePlan = DeletePlan.None;
            }
            else
            {
                // A true value maps to Purge and false to None.
                GetRestorePlan().DeletePlan = deletePlan.GetBoolValue() ? DeletePlan.Purge : DeletePlan.None;
            }
        }

        if (IsEditMode())
        {
            // Edit mode changes only options that were given, leaving the stored plan's values in
            // place otherwise.
            if (RetentionSetting.IsSpecified())
            {
                GetRestorePlan().SyncBeforeRun = RetentionSetting.GetBoolValue();
            }
            if (deletePlan.IsSpecified())
            {
                GetRestorePlan().DeletePlan = deletePlan.GetBoolValue() ? DeletePlan.Purge : DeletePlan.None;
            }
            // Specifying a destination while editing turns encryption off on the plan;
            // ApplyDecryptionPassword sets it back on if it runs afterwards with a password given.
            if (DestinationSetting.IsSpecified())
            {
                Plan.UseEncryption = false;
            }
        }

        // The overall result depends only on the point in time; the mode-specific settings above
        // cannot fail.
        return ApplyPointInTime();
    }

    /// <summary>
    /// Keywords are checked before date parsing. An unset point in time leaves RestoreType
    /// unchanged unless IsCreateMode() is true, and only an unparseable value returns
    /// false.
    /// </summary>
    protected internal bool ApplyPointInTime()
    {
        if (pointInTime.IsSpecified())
        {
            if (pointInTime.IsOneOf(StringTable.CachedString520(), StringTable.CachedString521(), StringTable.CachedString522()))
            {
                GetRestorePlan().RestoreType = RestoreType.Latest;
                WriteMessage(StringTable.CachedString523());
                return true;
            }

            DateTime dt;
            if (DateTime.TryParse(pointInTime.Value, out dt))
            {
                GetRestorePlan().RestoreType = RestoreType.CustomPoint;
                // The full parsed value, including any time of day, is stored while the message
                // shows only the short date; parsing follows the current culture.
                GetRestorePlan().PointInTime = dt;
                WriteFormatted(StringTable.CachedString524(), GetRestorePlan().PointInTime.ToShortDateString());
                return true;
            }

            return false;
        }
        else if (IsCreateMode())
        {
            GetRestorePlan().RestoreType = RestoreType.Latest;
            WriteMessage(StringTable.CachedString523());
            return true;
        }

        return true;
    }

    protected bool ApplyDecryptionPassword()
    {
        // EncryptionPasswordOption may be null; when it is absent or unset, the existing encryption
        // settings are kept.
        if (EncryptionPasswordOption != null && EncryptionPasswordOption.IsSpecified())
        {
            GetRestorePlan().EncryptionPassword = EncryptionPasswordOption.Value;
            GetRestorePlan().UseEncryption = true;

            WriteMessage(StringTable.CachedString525());
        }
        return true;
    }

    protected bool ApplyPrePostActions()
    {
        if (SuccessLogSetting.IsSpecified())
        {
            GetRestorePlan().Actions.Pre = new BackupActionPre
                                      {
                                          Enabled = true,
                                          FullCommandLine = SuccessLogSetting.Value
                                      };

            bool terminateOnFailuare = true;
            if (SuccessLogPathSetting.IsSpecified())
            {
                // TerminateOnFailure defaults to true and is the inverse of the given flag, so a
                // true value sets it to false.
                terminateOnFailuare = !SuccessLogPathSetting.GetBoolValue();
            }
            GetRestorePlan().Actions.Pre.TerminateOnFailure = terminateOnFailuare;
        }
        else if (GetRestorePlan().Actions.Pre != null)
        {
            GetRestorePlan().Actions.Pre.Enabled = false;
        }

        if (ErrorLogSetting.IsSpecified())
        {
            GetRestorePlan().Actions.Post = new BackupActionPost
                                        {
                                            Enabled = true,
                                            FullCommandLine = ErrorLogSetting.Value
                                        };
            // Unlike the pre action, RunOnBackupFailure defaults to false and takes the flag's
            // value directly.
            bool runOnBackupFail = false;
            if (ErrorLogPathSetting.IsSpecified())
            {
                runOnBackupFail = ErrorLogPathSetting.GetBoolValue();
            }
            GetRestorePlan().Actions.Post.RunOnBackupFailure = runOnBackupFail;
        }
        else if (GetRestorePlan().Actions.Post != null)
        {
            GetRestorePlan().Actions.Post.Enabled = false;
        }

        return true;
    }

    protected bool ValidatePointInTime()
    {
        // An unspecified point in time always passes.
        if (pointInTime.IsSpecified())
        {
            // This uses the same acceptance rule as ApplyPointInTime, so a value that passes here
            // also selects a restore type there.
            if (!(pointInTime.IsOneOf(StringTable.CachedString520(), StringTable.CachedString521(), StringTable.CachedString522())) && !DateTime.TryParse(pointInTime.Value, out _))
            {
                MessageLog.WriteError(StringTable.CachedString526(), pointInTime.GetValue());
                return false;
            }
        }

        return true;
    }

    #endregion
}
