/*
 * Defines the file-restore command options, checks their values and copies them into a restore
 * plan. AddFileRestoreOptions has to run first, because it creates the option objects that the
 * other two methods dereference. ValidateFileRestoreOptions writes an error and stops at the first
 * bad option. ApplyFileRestoreOptions first handles the destination, then the flag options. For
 * each flag, create mode writes a fixed true and edit mode writes the option's enabled state, and
 * every change is logged.
 */
using System;
using App.Resources;

/// <summary>
/// Base for restore commands. AddFileRestoreOptions registers the restore options,
/// ValidateFileRestoreOptions validates them, and ApplyFileRestoreOptions writes them into the
/// restore plan and logs each one.
/// </summary>
public abstract class FileRestoreCommandBase : RestoreCommandBase {
    protected CommandOption DestinationOption;
    protected CommandOption SelectionOption;
    protected CommandOption ReservedOption;
    protected CommandOption ReservedOptionSecondary;
    protected CommandOption RestoreDeletedOption;
    protected CommandOption SkipExistingOption;
    protected CommandOption OnlyNewFilesOption;
    protected CommandOption NtfsPermissionsOption;
    protected CommandOption LimitRestoreOption;
    protected CommandOption VersionOption;
    /// <summary>
    /// The result is a cast of the inherited Plan on every call, so it throws InvalidCastException
    /// when Plan holds any other type. Every plan write in ApplyFileRestoreOptions goes through it.
    /// </summary>
    protected internal TorbeRo.Backup.Engine.Plan.RestorePlan GetPlan() {
        return (TorbeRo.Backup.Engine.Plan.RestorePlan)this.Plan;
    }
    /// <summary>
    /// Calling this again replaces every field with a new option object and adds those new objects
    /// to the collection from GetOutputWriter a second time. Each option gets a name and a
    /// description string, and most also get extra aliases.
    /// </summary>
    public void AddFileRestoreOptions() {
        this.DestinationOption = new CommandOption(StringTable.CachedString575(), StringTable.CachedString576(), StringTable.CachedString577());
        this.DestinationOption.GetAliases().Add(StringTable.CachedString578());
        GetOutputWriter().Add(this.DestinationOption);
        this.SelectionOption = new CommandOption(StringTable.CachedString397(), StringTable.CachedString579());
        this.SelectionOption.GetAliases().Add(StringTable.CachedString580());
        this.SelectionOption.GetAliases().Add(StringTable.Bg());
        this.SelectionOption.GetAliases().Add(StringTable.CachedString581());
        GetOutputWriter().Add(this.SelectionOption);
        // VersionOption is registered here but is not read by either of the methods below.
        this.VersionOption = new CommandOption(StringTable.CachedString582(), StringTable.CachedString583());
        this.VersionOption.GetAliases().Add(StringTable.CachedString584());
        GetOutputWriter().Add(this.VersionOption);
        this.RestoreDeletedOption = new CommandOption(StringTable.CachedString585(), StringTable.CachedString586());
        this.RestoreDeletedOption.GetAliases().Add(StringTable.CachedString587());
        GetOutputWriter().Add(this.RestoreDeletedOption);
        // Only SkipExistingOption and OnlyNewFilesOption get a true third argument, so they differ
        // from the other flag options.
        this.SkipExistingOption = new CommandOption(StringTable.CachedString588(), StringTable.CachedString589(), true);
        this.SkipExistingOption.GetAliases().Add(StringTable.CachedString590());
        GetOutputWriter().Add(this.SkipExistingOption);
        this.OnlyNewFilesOption = new CommandOption(StringTable.CachedString591(), StringTable.CachedString592(), true);
        this.OnlyNewFilesOption.GetAliases().Add(StringTable.CachedString593());
        GetOutputWriter().Add(this.OnlyNewFilesOption);
        // NtfsPermissionsOption and LimitRestoreOption get no aliases, so they can be matched only
        // by their main names.
        this.NtfsPermissionsOption = new CommandOption(StringTable.CachedString402(), StringTable.CachedString594());
        GetOutputWriter().Add(this.NtfsPermissionsOption);
        this.LimitRestoreOption = new CommandOption(StringTable.CachedString595(), StringTable.CachedString596());
        GetOutputWriter().Add(this.LimitRestoreOption);
    }
    /// <summary>
    /// The boolean-value checks run only in edit mode, so in create mode a specified flag passes
    /// whatever value it carries. For example, in edit mode a SkipExistingOption value that is not
    /// boolean logs the first error and returns false, and the later options are never checked.
    /// </summary>
    protected internal bool ValidateFileRestoreOptions() {
        if (IsEditMode()) {
            if (this.SkipExistingOption.IsSpecified() && !this.SkipExistingOption.IsBooleanValue()) {
                MessageLog.WriteError(StringTable.CachedString597(), new string[0]);
                return false;
            }
        }
        if (IsEditMode()) {
            if (this.RestoreDeletedOption.IsSpecified() && !this.RestoreDeletedOption.IsBooleanValue()) {
                MessageLog.WriteError(StringTable.CachedString598(), new string[0]);
                return false;
            }
        }
        if (IsEditMode()) {
            if (this.OnlyNewFilesOption.IsSpecified() && !this.OnlyNewFilesOption.IsBooleanValue()) {
                MessageLog.WriteError(StringTable.CachedString599(), new string[0]);
                return false;
            }
        }
        if (IsEditMode()) {
            if (this.LimitRestoreOption.IsSpecified() && !this.LimitRestoreOption.IsBooleanValue()) {
                MessageLog.WriteError(StringTable.CachedString600(), new string[0]);
                return false;
            }
        }
        // Unlike the checks above, the edition check runs in every mode. An unsupported edition
        // fails a specified NTFS option even in create mode, while the boolean check needs both
        // support and edit mode.
        if (this.NtfsPermissionsOption.IsSpecified()) {
            if (EditionInfo.SupportsNtfsPermissions()) {
                if (IsEditMode()) {
                    if (!this.NtfsPermissionsOption.IsBooleanValue()) {
                        MessageLog.WriteError(StringTable.CachedString601(), new string[0]);
                        return false;
                    }
                }
            }
            else {
                // The specified flag is cleared so that NTFS permissions are not applied if
                // ApplyFileRestoreOptions runs despite the false result.
                this.NtfsPermissionsOption.SetSpecified(false);
                MessageLog.WriteError(StringTable.CachedString602(), new string[0]);
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Returns false only when creating the destination directory throws, and in that case none of
    /// the flag options are written to the plan. Otherwise it returns true, even if no option was
    /// specified.
    /// </summary>
    public bool ApplyFileRestoreOptions() {
        if (this.DestinationOption.IsSpecified()) {
            CommandOption r = this.DestinationOption;
            string[] j = new string[2];
            j[0] = StringTable.CachedString603();
            j[1] = StringTable.CachedString522();
            // A destination matching either of these two strings leaves RestoreToOriginalLocation
            // and Destination in the plan untouched and only writes a message.
            if (r.IsOneOf(j)) {
                this.WriteMessage(StringTable.CachedString604());
            }
            else {
                string[] k;
                // An existing directory is used as it is. A missing one is created before the plan
                // changes, so a failed creation leaves the plan's location settings as they were.
                if (!DirectoryHelper.Exists(this.DestinationOption.Value)) {
                    try {
                        DirectoryHelper.Create(this.DestinationOption.Value);
                    }
                    catch (System.Exception h) {
                        string t = StringTable.CachedString605();
                        k = new string[2];
                        k[0] = this.DestinationOption.Value;
                        k[1] = h.Message;
                        // The warning receives the path and the exception message as its two
                        // arguments, in that order.
                        MessageLog.WriteWarning(t, k);
                        return false;
                    }
                }
                // Switching off the original location and setting Destination happen together, so
                // the plan never names a destination while still pointing to the original
                // location.
                this.GetPlan().RestoreToOriginalLocation = false;
                this.GetPlan().Destination = this.DestinationOption.Value;
                string v = StringTable.CachedString606();
                object[] l = new object[1];
                l[0] = this.DestinationOption.Value;
                this.WriteFormatted(v, l);
            }
        }
        if (this.SkipExistingOption.IsSpecified()) {
            // When both base checks hold, the block below overwrites this fixed true, so it must
            // stay after this one. The fixed value remains only when just this check holds.
            if (IsCreateMode()) {
                this.GetPlan().SkipExistingFiles = true;
                this.WriteMessage(StringTable.CachedString607());
            }
        }
        if (this.SkipExistingOption.IsSpecified()) {
            if (IsEditMode()) {
                // The plan value is the option's state, and the log prints it.
                this.GetPlan().SkipExistingFiles = this.SkipExistingOption.IsEnabled();
                string x = StringTable.CachedString608();
                object[] m = new object[1];
                m[0] = this.GetPlan().SkipExistingFiles;
                this.WriteFormatted(x, m);
            }
        }
        // Same two-step pattern as SkipExistingFiles: a fixed true in create mode, then the
        // option's state in edit mode. When both checks hold, the edit-mode value wins because it
        // is written last.
        if (this.RestoreDeletedOption.IsSpecified()) {
            if (IsCreateMode()) {
                this.GetPlan().RestoreDeletedFiles = true;
                this.WriteMessage(StringTable.CachedString609());
            }
        }
        if (this.RestoreDeletedOption.IsSpecified()) {
            if (IsEditMode()) {
                this.GetPlan().RestoreDeletedFiles = this.RestoreDeletedOption.IsEnabled();
                string z = StringTable.CachedString610();
                object[] n = new object[1];
                n[0] = this.GetPlan().RestoreDeletedFiles;
                this.WriteFormatted(z, n);
            }
        }
        // Same two-step pattern for OnlyNewFiles: a fixed true in create mode, then the option's
        // state in edit mode.
        if (this.OnlyNewFilesOption.IsSpecified()) {
            if (IsCreateMode()) {
                this.GetPlan().OnlyNewFiles = true;
                this.WriteMessage(StringTable.CachedString611());
            }
        }
        if (this.OnlyNewFilesOption.IsSpecified()) {
            if (IsEditMode()) {
                this.GetPlan().OnlyNewFiles = this.OnlyNewFilesOption.IsEnabled();
                string ab = StringTable.CachedString612();
                object[] o = new object[1];
                o[0] = this.GetPlan().OnlyNewFiles;
                this.WriteFormatted(ab, o);
            }
        }
        // There is no edition check here. An unsupported edition reaches this point only with the
        // flag already cleared by ValidateFileRestoreOptions, so both NTFS blocks are skipped.
        if (this.NtfsPermissionsOption.IsSpecified()) {
            if (IsCreateMode()) {
                this.GetPlan().RestoreNTFSPermissions = true;
                this.WriteMessage(StringTable.CachedString613());
            }
        }
        if (this.NtfsPermissionsOption.IsSpecified()) {
            if (IsEditMode()) {
                this.GetPlan().RestoreNTFSPermissions = this.NtfsPermissionsOption.IsEnabled();
                string ad = StringTable.CachedString614();
                object[] p = new object[1];
                p[0] = this.GetPlan().RestoreNTFSPermissions;
                this.WriteFormatted(ad, p);
            }
        }
        // The pattern matches the options above: first a fixed true, then, when the base check
        // holds, the option's own state replaces it.
        if (IsCreateMode()) {
            // The mode check is the outer test here and IsSpecified the inner one. This is the
            // reverse of the blocks above, but the outcome is the same.
            if (this.LimitRestoreOption.IsSpecified()) {
                this.GetPlan().LimitRestore = true;
                this.WriteMessage(StringTable.CachedString615());
            }
        }
        if (IsEditMode()) {
            if (this.LimitRestoreOption.IsSpecified()) {
                // For example, in edit mode with LimitRestoreOption specified but IsEnabled
                // returning false, the plan gets false and the formatted message prints False.
                this.GetPlan().LimitRestore = this.LimitRestoreOption.IsEnabled();
                string af = StringTable.CachedString616();
                object[] q = new object[1];
                q[0] = this.GetPlan().LimitRestore;
                this.WriteFormatted(af, q);
            }
        }
        return true;
    }
}
