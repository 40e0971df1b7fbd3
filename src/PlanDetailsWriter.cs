/*
 * Implements a command-line command that finds one saved plan by ID or by name and prints its
 * settings. InitializeCommand registers the two lookup options, CanExecute refuses to run unless
 * at least one was given, and OnExecute searches PlanManager's plans and then chooses an output
 * path. In structured mode the whole plan object goes through OutputFormatter, or a JSON error if
 * nothing matched. In text mode a runtime type test sends the plan to one Show method per kind,
 * followed by a shared notifications section. Those methods are built from shared helpers for
 * storage, restore settings, schedules and pre/post actions.
 */
using App.Resources;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.DiskImage.data;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Plan.Exchange;
using TorbeRo.Backup.Engine.Plan.VM;
using TorbeRo.Backup.Engine.Utils;
using TorbeRo.Backup.Engine.WindowsServer;
using TorbeRo.Base.Schedule;
using System;
using System.Linq;

public class PlanDetailsWriter : CommandBase
{
    /// <summary>
    /// Created in InitializeCommand and read by CanExecute and OnExecute, so InitializeCommand must
    /// run before either of them.
    /// </summary>
    private CommandOption planNameOption;
    /// <summary>
    /// When specified, takes precedence over the name option in OnExecute; the name is then ignored
    /// even if it was also given.
    /// </summary>
    private CommandOption planIdOption;

    /// <summary>
    /// Stores the new option in the inherited CommandWord property and registers the alias on it
    /// before returning it, so the caller receives the fully configured word.
    /// </summary>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(StringTable.InfoCommandName(), StringTable.InfoCommandDescription());
        CommandWord.GetAliases().Add(StringTable.InfoCommandAlias());
        return CommandWord;
    }

    /// <summary>
    /// Both option objects are created and added through GetOutputWriter before the default options
    /// and before base.InitializeCommand runs, so the base setup sees them already registered.
    /// </summary>
    protected override void InitializeCommand()
    {
        planNameOption = new CommandOption(StringTable.PlanNameOption(), StringTable.PlanNameOptionDescription());
        base.GetOutputWriter().Add(planNameOption);
        planIdOption = new CommandOption(StringTable.PlanIdOption(), StringTable.PlanIdOptionDescription());
        base.GetOutputWriter().Add(planIdOption);
        AddDefaultOptions();
        base.GetOutputWriter().SetRequiredList(false);
        base.InitializeCommand();
    }

    /// <summary>
    /// Requires the ID option, the name option or both. On failure it logs the error, flushes
    /// output at once and returns false without consulting base.CanExecute. As a result OnExecute
    /// can rely on the name option having a value whenever the ID option is absent.
    /// </summary>
    protected override bool CanExecute()
    {
        if (!planNameOption.IsSpecified() && !planIdOption.IsSpecified())
        {
            MessageLog.WriteError(StringTable.PlanNameOrIdRequired(), new string[0]);
            CommandBase.FlushOutput();
            return false;
        }
        return base.CanExecute();
    }

    /// <summary>
    /// Builds the text shown for this command as the usage title, a blank line, the usage
    /// description and a trailing newline.
    /// </summary>
    protected override string GetCommandName()
    {
        return string.Concat(StringTable.InfoUsageTitle(), Environment.NewLine, Environment.NewLine, StringTable.InfoUsageDescription(), Environment.NewLine);
    }

    /// <summary>
    /// Finds the plan, reports a not-found error if needed, then either serializes the plan in
    /// structured mode or prints it as text by kind, ending with notifications for supported kinds.
    /// </summary>
    protected override void OnExecute()
    {
        // Runs first, before plans are read or any storage connection is looked up by the Show
        // methods.
        EngineSettings.Instance.Proxer.ApplyProxy();
        // Stays null when only a name was given; HasValue then switches the loop below to name
        // matching.
        Guid? planId = null;
        if (planIdOption.IsSpecified())
        {
            // A value that is not a valid GUID matches no plan, so it is reported as not found.
            planId = Guid.TryParse(planIdOption.GetValue(), out Guid id) ? id : Guid.Empty;
        }
        // Null after the loop means no plan matched the requested ID or name.
        BasePlan plan = null;

        // The first plan that matches wins and the loop breaks. With duplicate names, the plan
        // that comes earliest in GetAllPlans order is the one shown.
        var allPlans = PlanManager.GetAllPlans();
        foreach (var planItem in allPlans)
        {
            // ID mode: every plan whose ID differs from the parsed GUID is skipped.
            if (planId.HasValue && !planItem.ID.Equals(planId))
            {
                continue;
            }
            // Name mode uses a case-insensitive invariant-culture comparison, so "Daily" and
            // "DAILY" both select a plan named "daily".
            if (!planId.HasValue && !planItem.Name.Equals(planNameOption.GetValue(), StringComparison.InvariantCultureIgnoreCase))
            {
                continue;
            }
            plan = planItem;
            break;
        }

        string output;
        // The identifier echoed in both error forms is the raw ID text when an ID was given,
        // otherwise the name, exactly as typed.
        if (plan == null)
        {
            // Structured callers get the error as a JSON object on standard output instead of a
            // log line, so a script can parse it like a normal result.
            if (CommandContext.IsStructuredOutput)
            {
                string errorMessage = string.Format(StringTable.PlanNotFound(), planIdOption.IsSpecified() ? planIdOption.GetValue() : planNameOption.GetValue());
                var errorOutput = new JsonOutputError(errorMessage);
                output = OutputFormatter<JsonOutputError>.GetString(errorOutput, CommandContext.IsJsonFormat);
                CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
                CommandOutput.ToOutput(output, CommandContext.IsJsonFormat, OutputType.StdOut);
                return;
            }
            // Text mode logs the not-found message, passing the identifier as its argument.
            MessageLog.WriteError(StringTable.PlanNotFound(), new[] { planIdOption.IsSpecified() ? planIdOption.GetValue() : planNameOption.GetValue() });
            return;
        }

        // Structured output returns here, so the per-kind text sections and the notifications
        // section are produced only in text mode.
        if (CommandContext.IsStructuredOutput)
        {
            // The runtime class name, not the declared BasePlan type, labels the formatted output,
            // so each plan kind is tagged distinctly.
            var planType = plan.GetType().Name;
            output = OutputFormatter<BasePlan>.Format(plan, planType, CommandContext.IsJsonFormat);
            CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
            CommandOutput.ToOutput(output, CommandContext.IsJsonFormat, OutputType.StdOut);
            return;
        }
        // Each branch is an is test taken in order, so a class deriving from a type tested earlier
        // would be routed to that earlier branch. A new kind must therefore be placed ahead of any
        // base type it extends.
        if (plan is Plan)
        {
            ShowCloudPlanInfo(plan as Plan);
        }
        else if (plan is BackupDatabasePlan)
        {
            ShowBackupMssqlInfo(plan as BackupDatabasePlan);
        }
        else if (plan is BackupDiskImagePlan)
        {
            ShowBackupDiskImageInfo(plan as BackupDiskImagePlan);
        }
        else if (plan is BackupExchangePlan)
        {
            ShowBackupExchangeInfo(plan as BackupExchangePlan);
        }
        else if (plan is BackupPostgreSQLPlan)
        {
            ShowBackupPostgreSQLInfo(plan as BackupPostgreSQLPlan);
        }
        else if (plan is BackupSystemImagePlan)
        {
            ShowBackupSystemImageInfo(plan as BackupSystemImagePlan);
        }
        else if (plan is BackupVirtualMachinesESXiPlan)
        {
            ShowBackupVirtualMachinesESXiInfo(plan as BackupVirtualMachinesESXiPlan);
        }
        else if (plan is BackupVirtualMachinesHyperVPlan)
        {
            ShowBackupVirtualMachinesHyperVInfo(plan as BackupVirtualMachinesHyperVPlan);
        }
        else if (plan is RestoreDiskImagePlan)
        {
            ShowRestoreDiskImagePlanInfo(plan as RestoreDiskImagePlan);
        }
        else if (plan is RestorePlan)
        {
            ShowRestorePlanInfo(plan as RestorePlan);
        }
        else if (plan is RestoreDatabaseFilesPlan)
        {
            ShowRestoreDatabaseFilesPlanInfo(plan as RestoreDatabaseFilesPlan);
        }
        else if (plan is RestoreDatabasePlan)
        {
            ShowRestoreDatabasePlanInfo(plan as RestoreDatabasePlan);
        }
        else if (plan is HyperVRestorePlan)
        {
            ShowRestoreVirtualMachinesHyperVInfo(plan as HyperVRestorePlan);
        }
        else if (plan is VmFileLevelRestorePlan)
        {
            ShowVmFileLevelRestorePlanInfo(plan as VmFileLevelRestorePlan);
        }
        else if (plan is ConsistencyCheckPlan)
        {
            ShowConsistencyCheckPlanInfo(plan as ConsistencyCheckPlan);
        }
        else
        {
            // Unknown kinds log an error and return before the notifications section, so nothing
            // else is printed for them.
            MessageLog.WriteError(StringTable.UnsupportedPlanKind(), new[] { planIdOption.IsSpecified() ? planIdOption.GetValue() : planNameOption.GetValue() });
            return;
        }

        // Runs for every recognised kind, including those whose section only prints the
        // not-implemented message or was cut short by a caught exception.
        ShowNotificationsInfo(plan);
    }

    /// <summary>
    /// Prints two independent blocks, email and Windows event log. Each block shows a fixed message
    /// when its settings object is null, otherwise the send flag and, only when sending is on, the
    /// dependent flags.
    /// </summary>
    private void ShowNotificationsInfo(BasePlan plan)
    {
        // Notifications
        if (plan.Notification == null)
        {
            WriteMessage(StringTable.NoEmailNotificationSet());
        }
        else
        {
            WriteMessage(StringTable.NotificationsEmailSettings());
            WriteFormatted(StringTable.SendNotifications(), (plan.Notification.SendNotification ? StringTable.True() : StringTable.False()));
            // Failure-only, report generation and subject are printed only when sending is
            // enabled, because otherwise they have no effect on output.
            if (plan.Notification.SendNotification)
            {
                WriteFormatted(StringTable.OnlyOnFailure(), (plan.Notification.OnlyOnFailure ? StringTable.True() : StringTable.False()));
                WriteFormatted(StringTable.GenerateBackupReport(), (plan.Notification.GenerateReport ? StringTable.True() : StringTable.False()));
                WriteFormatted(StringTable.SubjectString(), plan.Notification.SubjectString);
            }
        }

        // Event log
        if (plan.WindowsEventLogNotification == null)
        {
            WriteMessage(StringTable.NoEventLogNotificationSet());
        }
        else
        {
            // The event-log block has fewer settings than email: only the failure-only flag
            // depends on the send flag.
            WriteMessage(StringTable.NotificationsEventLogSettings());
            WriteFormatted(StringTable.SendEventLogNotifications(), (plan.WindowsEventLogNotification.SendNotification ? StringTable.True() : StringTable.False()));
            if (plan.WindowsEventLogNotification.SendNotification)
            {
                WriteFormatted(StringTable.OnlyOnFailure(), (plan.WindowsEventLogNotification.OnlyOnFailure ? StringTable.True() : StringTable.False()));
            }
        }
    }

    /// <summary>
    /// Consistency checks have no restore or backup settings, so only the general plan identity,
    /// its schedule and the pre/post actions are printed.
    /// </summary>
    private void ShowConsistencyCheckPlanInfo(ConsistencyCheckPlan plan)
    {
        ShowPlanInfo(plan);
        WriteFormatted(StringTable.ConsistencyCheckScheduled(), plan.Schedule.Enabled ? StringTable.Yes() : StringTable.No());
        ShowScheduleItem(plan.Schedule);
        ShowShellExecuteInfo(plan);
    }

    /// <summary>
    /// Follows the common restore layout: identity, restore settings, then the destination, VM
    /// location and item list, and finally schedule and actions.
    /// </summary>
    private void ShowVmFileLevelRestorePlanInfo(VmFileLevelRestorePlan plan)
    {
        ShowPlanInfo(plan);

        ShowBaseRestorePlanInfo(plan);

        WriteFormatted(StringTable.OverwriteExisting(), plan.OverwriteExisting ? StringTable.Yes() : StringTable.No());
        // The only-new-files choice is printed only when overwriting is on, as it has no meaning
        // otherwise.
        if (plan.OverwriteExisting)
        {
            WriteFormatted(StringTable.OnlyNewFiles(), plan.OnlyNewFiles ? StringTable.Yes() : StringTable.No());
        }

        WriteFormatted(StringTable.RestoreDestination(), plan.Destination);

        WriteUsage();

        WriteFormatted(StringTable.Host(), plan.HostName);
        WriteFormatted(StringTable.VmName(), plan.VmName);
        WriteFormatted(StringTable.SnapshotName(), plan.SnaphotName);

        // The item list and its caption are skipped entirely when Items is null or empty.
        if (plan.Items != null && plan.Items.Count > 0)
        {
            WriteMessage(StringTable.RestoreItems());
            foreach (var item in plan.Items)
            {
                WriteFormatted(StringTable.ItemPattern(), item);
            }
        }

        WriteFormatted(StringTable.PlanScheduled(), plan.Schedule.Enabled ? StringTable.Yes() : StringTable.No());
        ShowScheduleItem(plan.Schedule);
        ShowShellExecuteInfo(plan);
    }

    /// <summary>
    /// The VM host, names, paths and overwrite flag come from getter methods on the plan. Each VM
    /// to restore is printed with its host name and its new name, then the footer closes the
    /// section.
    /// </summary>
    private void ShowRestoreVirtualMachinesHyperVInfo(HyperVRestorePlan plan)
    {
        ShowPlanInfo(plan);

        ShowBaseRestorePlanInfo(plan);

        WriteFormatted(StringTable.VmHostName(), plan.GetEntityName());
        WriteFormatted(StringTable.FullVmName(), plan.GetFullVmName());
        WriteFormatted(StringTable.DestinationPath(), plan.GetDestination());
        WriteFormatted(StringTable.VhdxRestoreTo(), plan.GetVhdxDestination());
        WriteFormatted(StringTable.OverwriteExistingVms(), plan.GetOverwriteExisting() ? StringTable.Yes() : StringTable.No());

        WriteMessage(StringTable.VmsToRestoreList());

        foreach (var vm in plan.GetVirtualMachines())
        {
            WriteFormatted(StringTable.VmRestoreConfigurationListItem(), vm.HostName, vm.NewVMName);
        }

        WriteUsage();

        WriteFormatted(StringTable.RestoreScheduled(), plan.Schedule.Enabled ? StringTable.Yes() : StringTable.No());
        ShowScheduleItem(plan.Schedule);
        ShowShellExecuteInfo(plan);
        WriteMessage(StringTable.HyperVRestoreFooter());
    }

    /// <summary>
    /// Prints the source-to-destination database mapping first, then the destination instance
    /// settings. The user name appears only when Windows authentication is off, because it is not
    /// used otherwise.
    /// </summary>
    private void ShowRestoreDatabasePlanInfo(RestoreDatabasePlan plan)
    {
        ShowPlanInfo(plan);
        ShowBaseRestorePlanInfo(plan);
        ShowMssqlDbRestoreInfoElements(plan);

        WriteUsage();
        WriteFormatted(StringTable.DestinationInstance(), plan.DestinationInstanceName);
        WriteFormatted(StringTable.DataFolder(), plan.DataPath);
        WriteFormatted(StringTable.LogFolder(), plan.LogPath);
        WriteFormatted(StringTable.CloseExistingConnection(), plan.CloseConnection ? StringTable.Yes() : StringTable.No());
        WriteFormatted(StringTable.OverwriteExistingDatabases(), plan.Overwrite ? StringTable.Yes() : StringTable.No());
        WriteFormatted(StringTable.SecureConnection(), plan.SecureConnection ? StringTable.Yes() : StringTable.No());
        WriteFormatted(StringTable.WindowsAuthentication(), plan.WindowsAuthentication ? StringTable.Yes() : StringTable.No());
        if (!plan.WindowsAuthentication)
        {
            WriteFormatted(StringTable.UserName(), plan.UserName);
        }

        WriteUsage();
        WriteFormatted(StringTable.PlanScheduled(), plan.Schedule.Enabled ? StringTable.Yes() : StringTable.No());
        ShowScheduleItem(plan.Schedule);
        ShowShellExecuteInfo(plan);
    }

    /// <summary>
    /// Groups the restore entries by source instance. LINQ GroupBy keeps the order in which each
    /// instance first appears, and the inner Where selects that instance's databases again.
    /// Example: entries (A,db1), (B,db2), (A,db3) print A, db1, WriteUsage, db3, then WriteUsage,
    /// then B, db2.
    /// </summary>
    private void ShowMssqlDbRestoreInfoElements(DatabaseRestoreBase plan)
    {
        WriteMessage(StringTable.RestoreDatabasesList());
        // Instance keys are compared with the default string equality, matching the == test in the
        // inner filter, so names differing only in case form separate groups.
        var dbRestoresGrouped = plan.GetDatabaseRestores().GroupBy(dbr => dbr.InstanceName);
        var first = true;
        foreach (var dbhr in dbRestoresGrouped)
        {
            // WriteUsage is called between groups but never before the first one; the inner loop
            // applies the same rule to databases.
            if (!first)
            {
                WriteUsage();
            }
            WriteFormatted(StringTable.RestoreSourceInstanceName(), dbhr.Key);

            // Calls GetDatabaseRestores again for each group instead of using the group's own
            // elements; the result is the same entries for that key.
            var sourceDBs = plan.GetDatabaseRestores().Where(dbr => dbr.InstanceName == dbhr.Key);
            var firstDB = true;
            foreach (var restore in sourceDBs)
            {
                if (!firstDB)
                {
                    WriteUsage();
                }
                WriteFormatted(StringTable.SourceDatabaseName(), restore.DatabaseName);
                WriteFormatted(StringTable.DestinationName(), restore.NewDatabaseName);
                firstDB = false;
            }

            first = false;
        }
    }

    /// <summary>
    /// Shares the database mapping with the database restore plan but targets files. It prints the
    /// destination folder, the per-database-folder flag and the file name template instead of
    /// instance settings.
    /// </summary>
    private void ShowRestoreDatabaseFilesPlanInfo(RestoreDatabaseFilesPlan plan)
    {
        ShowPlanInfo(plan);

        ShowBaseRestorePlanInfo(plan);
        ShowMssqlDbRestoreInfoElements(plan);

        WriteFormatted(StringTable.RestoreDestination(), plan.Destination);

        WriteFormatted(StringTable.CreateFolderForEachDatabase(), plan.CreateFolderForEachDatabase);
        WriteFormatted(StringTable.FilesNameTemplate(), plan.FileNameTemplate);

        WriteFormatted(StringTable.PlanScheduled(), plan.Schedule.Enabled ? StringTable.Yes() : StringTable.No());
        ShowScheduleItem(plan.Schedule);
        ShowShellExecuteInfo(plan);
    }

    /// <summary>
    /// Prints overwrite rules, the destination and the restore list. The list shows either plain
    /// item paths or dated versions, depending on RestoreType.
    /// </summary>
    private void ShowRestorePlanInfo(RestorePlan plan)
    {
        ShowPlanInfo(plan);

        ShowBaseRestorePlanInfo(plan);
        // Overwrite is the inverse of the stored skip flag: SkipExistingFiles false means existing
        // files are overwritten and the only-new-files choice becomes relevant.
        var OverwriteExisting = !plan.SkipExistingFiles;

        WriteFormatted(StringTable.OverwriteExisting(), OverwriteExisting ? StringTable.Yes() : StringTable.No());
        if (OverwriteExisting)
        {
            WriteFormatted(StringTable.OnlyNewFiles(), plan.OnlyNewFiles ? StringTable.Yes() : StringTable.No());
        }

        WriteFormatted(StringTable.RestoreDeletedFiles(), plan.RestoreDeletedFiles ? StringTable.Yes() : StringTable.No());
        // When restoring to original locations the Destination value is not printed.
        if (plan.RestoreToOriginalLocation)
        {
            WriteMessage(StringTable.RestoreInTheirOriginalLocations());
        }
        else
        {
            WriteFormatted(StringTable.RestoreDestination(), plan.Destination);
        }
        WriteUsage();

        var planRestoreType = plan.RestoreType;
        // Only the Selected restore type lists explicit versions with their modification dates;
        // every other type lists item paths.
        if (planRestoreType != RestoreType.Selected)
        {
            WriteMessage(StringTable.RestoreList());
            foreach (var item in plan.Items)
            {
                WriteFormatted(StringTable.ListItemPattern(), item.Path);
            }
        }
        else
        {
            WriteMessage(StringTable.RestoreListVersions());
            foreach (var item in plan.Versions)
            {
                WriteFormatted(StringTable.ListVersionItemPattern(), item.Path, item.ModifyDate.ToString(StringTable.VersionDatePattern()));
            }
        }

        WriteFormatted(StringTable.RestoreNtfsPermissions(), plan.RestoreNTFSPermissions ? StringTable.Yes() : StringTable.No());
        WriteFormatted(StringTable.RestoreScheduled(), plan.Schedule.Enabled);
        ShowScheduleItem(plan.Schedule);
        ShowShellExecuteInfo(plan);
    }

    /// <summary>
    /// Prints the restore target, then each disk configuration, then target-specific extras, then
    /// schedule and actions. An unrecognised target kind stops after the not-implemented message.
    /// </summary>
    private void ShowRestoreDiskImagePlanInfo(RestoreDiskImagePlan plan)
    {
        ShowPlanInfo(plan);

        ShowBaseRestorePlanInfo(plan);

        //Show restore target information
        switch (plan.DiskImageRestoreType)
        {
            // First pass: one line naming the target. GCE prints nothing here, and any unlisted
            // kind returns immediately.
            case DiskImageRestoreTypeEnum.Disk:
                WriteFormatted(StringTable.RestoreTarget(), StringTable.RestoreTargetDisk());
                break;

            case DiskImageRestoreTypeEnum.TordaFenDiskImage:
                WriteFormatted(StringTable.ImageFormat(), plan.DiskImageFileFormat);
                break;

            // The EC2 sub-type selects one of three messages; any other sub-type throws
            // ArgumentOutOfRangeException, which is not caught in this method.
            case DiskImageRestoreTypeEnum.EC2:
                switch (plan.RestoreToEC2.EC2RestoreType)
                {
                    case RestoreToEC2Args.EC2RestoreTypeEnum.ToImage:
                        WriteMessage(StringTable.RestoreTargetEC2Image());
                        break;

                    case RestoreToEC2Args.EC2RestoreTypeEnum.ToVolumes:
                        WriteMessage(StringTable.RestoreTargetEC2Volumes());
                        break;

                    case RestoreToEC2Args.EC2RestoreTypeEnum.CreateNewInstance:
                        WriteMessage(StringTable.RestoreTargetNewEC2Instance());
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
                break;

            // The Azure new-VM kind has two sub-types, creating a VM or attaching disks, each with
            // its own label; anything else throws.
            case DiskImageRestoreTypeEnum.AzureCreateNewVM:
                switch (plan.RestoreToAzure.AzureRestoreType)
                {
                    case RestoreToAzureArgs.AzureRestoreTypeEnum.NewVM:
                        WriteFormatted(StringTable.RestoreTarget(), StringTable.RestoreTargetAzureCreateNewVM());
                        break;

                    case RestoreToAzureArgs.AzureRestoreTypeEnum.AttachDisksToVM:
                        WriteFormatted(StringTable.RestoreTarget(), StringTable.RestoreTargetAzureAttachDisksToVM());
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
                break;

            case DiskImageRestoreTypeEnum.AzureApplyToExistingDisk:
                WriteFormatted(StringTable.RestoreTarget(), StringTable.RestoreTargetAzureApplyToExistingDisk());
                break;

            case DiskImageRestoreTypeEnum.AzurePageBlob:
                WriteFormatted(StringTable.RestoreTarget(), StringTable.RestoreTargetAzurePageBlob());
                break;

            case DiskImageRestoreTypeEnum.GCE:
                break;

            // Returning here means the second switch below only ever sees the kinds already listed
            // in this one.
            default:
                WriteMessage(StringTable.NotYetImplemented());
                return;
        }

        // Live disks on this machine are read only for a disk target. For other targets the array
        // stays null and ActivateDestination is never called.
        DiskInfoCommunication[] destinationDisks = null;
        if (plan.DiskImageRestoreType == DiskImageRestoreTypeEnum.Disk)
        {
            var tmp = new DiskInfoProvider();
            destinationDisks = tmp.GetDisks(null).ToArray();
            DiskInfoHelper.FixDriveLetters(destinationDisks);
        }
        // Every configuration is activated against the plan's saved disk info, and for disk
        // targets against the live destination disks. This loop finishes for all entries before
        // the printing loop reads SourceDisk, DestinationDisk and RestoreVolumes.
        foreach (var driveToRestore in plan.RestoreDiskConfiguration)
        {
            driveToRestore.Activate(plan.DiskInfo);
            if (plan.DiskImageRestoreType == DiskImageRestoreTypeEnum.Disk)
            {
                driveToRestore.ActivateDestination(destinationDisks);
            }
        }
        foreach (var driveToRestore in plan.RestoreDiskConfiguration)
        {
            if (plan.DiskImageRestoreType == DiskImageRestoreTypeEnum.Disk)
            {
                // Without specific partitions the whole disk is restored, so only source and
                // destination disk numbers are shown, each with a fallback message when null.
                if (!plan.SpecificPartitions)
                {
                    WriteMessage(StringTable.RestoreDiskFullRestoreLabel());
                    if (driveToRestore.SourceDisk != null)
                    {
                        WriteFormatted(StringTable.SourceDiskNumber(), driveToRestore.SourceDisk);
                    }
                    else
                    {
                        WriteMessage(StringTable.SourceDiskNumberUnknown());
                    }

                    if (driveToRestore.DestinationDisk != null)
                    {
                        WriteFormatted(StringTable.DestinationDiskNumber(), driveToRestore.DestinationDisk.ToString());
                    }
                    else
                    {
                        WriteMessage(StringTable.DestinationDiskNotSelected());
                    }
                }
                else
                {
                    // Partial restore lists each volume pair as label, size, used space and
                    // dynamic flag, for both source and destination, with fallbacks when either
                    // side is null. WriteUsage follows each configuration.
                    WriteMessage(StringTable.RestoreDiskPartialRestoreLabel());
                    foreach (var part in driveToRestore.RestoreVolumes)
                    {
                        var sourceVol = part.SourceVolume;
                        if (sourceVol != null)
                        {
                            WriteFormatted(StringTable.RestoreVolumeSourcePattern(), sourceVol.Label, sourceVol.LengthString,
                                                                                       sourceVol.UsedSpaceString, sourceVol.Dynamic);
                        }
                        else
                        {
                            WriteMessage(StringTable.RestoreVolumeSourceUnknown());
                        }

                        var destVol = part.DestinationVolume;
                        if (destVol != null)
                        {
                            WriteFormatted(StringTable.RestoreVolumeDestinationPattern(), destVol.Label, destVol.LengthString,
                                                                                            destVol.UsedSpaceString, destVol.Dynamic);
                        }
                        else
                        {
                            WriteMessage(StringTable.DestinationDiskNotSelected());
                        }
                    }
                    WriteUsage();
                }
            }
            else
            {
                // Non-disk targets show only the sources, grouped by DiskId. The disk number is
                // taken from the first volume in each group, then that disk's volumes are selected
                // again with Where.
                var diskGroups = driveToRestore.RestoreVolumes.GroupBy(vol => vol.DiskId);
                foreach (var diskParts in diskGroups)
                {
                    WriteFormatted(StringTable.SourceDiskNumber(), diskParts.First().SourceDisk.ToString());
                    foreach (var restorePart in driveToRestore.RestoreVolumes.Where(rp => rp.DiskId == diskParts.Key))
                    {
                        //Source partition info
                        var sourceVol = restorePart.SourceVolume;
                        if (sourceVol != null)
                        {
                            WriteFormatted(StringTable.SourceVolumePattern(),
                                sourceVol.Label,
                                sourceVol.LengthString,
                                sourceVol.UsedSpaceString,
                                sourceVol.Dynamic);
                        }
                        else
                        {
                            WriteMessage(StringTable.SourceVolumeUnknown());
                        }
                    }
                    WriteUsage();
                }
            }
        }
        //Show additional info
        switch (plan.DiskImageRestoreType)
        {
            // Second pass: target-specific extras. A disk target and a page blob target need
            // nothing more here.
            case DiskImageRestoreTypeEnum.Disk:
                break;
            case DiskImageRestoreTypeEnum.TordaFenDiskImage:
                WriteFormatted(StringTable.VirtualDiskDestination(), plan.Destination);
                // For a virtual disk image target the plan's own Name is printed as the virtual
                // drive label, next to the Destination path.
                WriteFormatted(StringTable.VirtualDrive(), plan.Name);
                break;
            // EC2, Azure new-VM and GCE hand the plan to their own service classes to print the
            // detailed settings, followed by WriteUsage.
            case DiskImageRestoreTypeEnum.EC2:
                new Ec2RestoreWriter().RestoreDiskImage(plan);
                WriteUsage();
                break;
            case DiskImageRestoreTypeEnum.AzureCreateNewVM:
                var restoreToAzure = new AzureRestoreService();
                restoreToAzure.ReportDiskImageRestore(plan);
                WriteUsage();
                break;
            case DiskImageRestoreTypeEnum.AzureApplyToExistingDisk:
                WriteOutput(StringTable.AzureExistingDiskTitle());
                WriteMessage(StringTable.AzureExistingDiskDetails());
                break;
            case DiskImageRestoreTypeEnum.AzurePageBlob:
                break;
            case DiskImageRestoreTypeEnum.GCE:
                new RestoreToGceHandler().RestoreToGce(plan);
                WriteUsage();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        WriteFormatted(StringTable.PlanScheduled(), plan.Schedule.Enabled ? StringTable.Yes() : StringTable.No());
        ShowScheduleItem(plan.Schedule);
        ShowShellExecuteInfo(plan);
    }

    /// <summary>
    /// Exchange plans list each database's type, name, data folder and log folder, with WriteUsage
    /// between databases and once after the list, before the shared backup settings.
    /// </summary>
    private void ShowBackupExchangeInfo(BackupExchangePlan plan)
    {
        ShowBasePlanInfo(plan);

        WriteFormatted(StringTable.ExchangeVersion(), plan.ExchangeVersion);
        WriteMessage(StringTable.ExchangeDatabasesList());
        bool first = true;
        foreach (Database db in plan.Databases)
        {
            if (!first)
            {
                WriteUsage();
            }
            WriteFormatted(StringTable.DatabaseType(), db.DatabaseType);
            WriteFormatted(StringTable.DatabaseName(), db.Name);
            WriteFormatted(StringTable.DatabaseFolder(), db.DataFilePath);
            WriteFormatted(StringTable.DatabaseLogFolder(), db.LogFolderPath);

            first = false;
        }
        WriteUsage();

        ShowBasePlanWithBackupTypeInfo(plan);
        // Direct-access VSS is reported as true only when the plan's provider ID equals the
        // GUID_DirectAccessVSS constant; any other provider, including an empty one, prints false.
        var useVSS = plan.VSSProviderID == BackupDiskImagePlan.GUID_DirectAccessVSS;
        WriteMessage(string.Format(StringTable.UseDirectAccessVss(), useVSS));

        WriteMessage(string.Format(StringTable.BackupScheduled(), plan.Schedule.Enabled));
        ShowScheduleItem(plan.Schedule);
        // The forced-full schedule is shown only when UseFullSchedule is set; the same rule
        // applies in the system image, Hyper-V, ESXi and disk image sections.
        if (plan.UseFullSchedule)
        {
            WriteMessage(string.Format(StringTable.ForceFullBackupRunSchedule(), plan.ForceFullSchedule));
            ShowScheduleItem(plan.ForceFullSchedule);
        }

        ShowShellExecuteInfo(plan);
    }

    /// <summary>
    /// PostgreSQL plans print only the not-implemented message, although OnExecute still appends
    /// their notifications.
    /// </summary>
    private void ShowBackupPostgreSQLInfo(BackupPostgreSQLPlan plan)
    {
        WriteMessage(StringTable.NotYetImplemented());
    }

    /// <summary>
    /// The backup kind selects what is printed. Path prints the target, root folder and cleanup
    /// flag; NetworkShare prints not-implemented; any other kind throws ArgumentOutOfRangeException
    /// out of OnExecute.
    /// </summary>
    private void ShowBackupSystemImageInfo(BackupSystemImagePlan plan)
    {
        ShowBasePlanInfo(plan);
        WriteFormatted(StringTable.WindowsBackupType(), plan.SystemImageBackupKind);

        switch (plan.SystemImageBackupKind)
        {
            case SystemImageBackupKinds.Path:
                WriteFormatted(StringTable.BackupTarget(), plan.BackupTarget);
                WriteFormatted(StringTable.BackupRootFolder(), plan.TargetPath);
                WriteFormatted(StringTable.RemoveFilesFromTarget(), plan.RemoveFilesFromTarget ? StringTable.Yes() : StringTable.No());
                break;

            case SystemImageBackupKinds.NetworkShare:
                WriteMessage(StringTable.NotYetImplemented());
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }

        WriteMessage(string.Format(StringTable.BackupScheduled(), plan.Schedule.Enabled));
        ShowScheduleItem(plan.Schedule);
        if (plan.UseFullSchedule)
        {
            WriteMessage(string.Format(StringTable.ForceFullBackupRunSchedule(), plan.ForceFullSchedule));
            ShowScheduleItem(plan.ForceFullSchedule);
        }
        ShowShellExecuteInfo(plan);
    }

    /// <summary>
    /// Hyper-V differs from the ESXi section only in printing the direct-access VSS flag before the
    /// VM list.
    /// </summary>
    private void ShowBackupVirtualMachinesHyperVInfo(BackupVirtualMachinesHyperVPlan plan)
    {
        ShowBasePlanInfo(plan);
        var useVSS = plan.VSSProviderID == BackupDiskImagePlan.GUID_DirectAccessVSS;
        WriteMessage(string.Format(StringTable.UseDirectAccessVss(), useVSS));
        ShowBackupVirtualMachinesBasePlanInfo(plan);
        ShowBasePlanWithBackupTypeInfo(plan);
        WriteMessage(string.Format(StringTable.BackupScheduled(), plan.Schedule.Enabled));
        ShowScheduleItem(plan.Schedule);
        if (plan.UseFullSchedule)
        {
            WriteMessage(string.Format(StringTable.ForceFullBackupRunSchedule(), plan.ForceFullSchedule));
            ShowScheduleItem(plan.ForceFullSchedule);
        }

        ShowShellExecuteInfo(plan);
    }

    private void ShowBackupVirtualMachinesESXiInfo(BackupVirtualMachinesESXiPlan plan)
    {
        ShowBasePlanInfo(plan);
        ShowBackupVirtualMachinesBasePlanInfo(plan);
        ShowBasePlanWithBackupTypeInfo(plan);
        WriteMessage(string.Format(StringTable.BackupScheduled(), plan.Schedule.Enabled));
        ShowScheduleItem(plan.Schedule);
        if (plan.UseFullSchedule)
        {
            WriteMessage(string.Format(StringTable.ForceFullBackupRunSchedule(), plan.ForceFullSchedule));
            ShowScheduleItem(plan.ForceFullSchedule);
        }

        ShowShellExecuteInfo(plan);
    }

    /// <summary>
    /// Prints the host and port, then the VM selection. Only SelectedVMS lists individual machines;
    /// the two "all" modes print a single line, and any other value prints nothing more.
    /// </summary>
    private void ShowBackupVirtualMachinesBasePlanInfo(BackupVirtualMachinesPlan plan)
    {
        WriteFormatted(StringTable.HostAddress(), plan.Host, plan.Port);

        switch (plan.VMBackupType)
        {
            case VMBackupTypes.SelectedVMS:
                foreach (var vm in plan.VirtualMachines)
                {
                    WriteFormatted(StringTable.VmName(), vm);
                }
                break;
            case VMBackupTypes.AllVMs:
                WriteMessage(StringTable.BackupAllVMs());
                break;
            case VMBackupTypes.AllPoweredOnVMs:
                WriteMessage(StringTable.BackupAllPoweredOnVMs());
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// Prints block and prefetch settings, VSS state, then every disk in the order returned by
    /// GetOrderedDisks with its enabled volumes. Shared backup settings and schedules come last.
    /// </summary>
    private void ShowBackupDiskImageInfo(BackupDiskImagePlan plan)
    {
        ShowBasePlanInfo(plan);
        WriteMessage(string.Format(StringTable.BlockSize(), plan.BlockSize));
        WriteFormatted(StringTable.PrefetchDataBlocksCount(), plan.PrefetchBlockCount);
        WriteFormatted(StringTable.IgnoreBadSectors(), plan.IgnoreBadSectors ? StringTable.True() : StringTable.False());
        WriteFormatted(StringTable.UseDifferentialUpload(), plan.UseDifferentialUpload ? StringTable.True() : StringTable.False());

        // When VSS is disabled the provider check is skipped entirely, so the direct-access line
        // does not appear.
        if (plan.DisableVSS)
        {
            WriteMessage(string.Format(StringTable.VssIsDisabled(), new object[0]));
        }
        else
        {
            var useVSS = plan.VSSProviderID == BackupDiskImagePlan.GUID_DirectAccessVSS;
            WriteMessage(string.Format(StringTable.UseDirectAccessVss(), useVSS ? StringTable.True() : StringTable.False()));
        }

        WriteMessage(StringTable.IncludedDisks());
        var infos = DiskInfoHelper.GetOrderedDisks(plan.DiskInfo);
        foreach (var info in infos)
        {
            WriteMessage(string.Format(StringTable.DiskNumber(), info.Model, info.DiskId));
            WriteMessage(string.Format(StringTable.DriveTypeNumber(), info.DriveType));
            WriteMessage(string.Format(StringTable.DiskCapacity(), info.CapacityString));
            WriteMessage(string.Format(StringTable.DiskPartitionTable(), info.PartitionTableType));
            WriteMessage(StringTable.IncludedVolumes());
            // Volumes whose Enabled flag is false are left out, so the list shows only volumes
            // chosen for backup.
            var volumeInfos = info.Volumes.Where((volumeInfoCommunication) => volumeInfoCommunication.Enabled);
            foreach (var volume in volumeInfos)
            {
                // Dynamic and basic volumes use different header strings but the same detail
                // lines.
                if (!volume.Dynamic)
                {
                    WriteMessage(string.Format(StringTable.VolumeNumberLabel(), volume.Label, volume.Identity));
                }
                else
                {
                    WriteMessage(string.Format(StringTable.DynamicVolumeNumberLabel(), volume.Label, volume.Identity));
                }
                WriteMessage(string.Format(StringTable.VolumeFsLabel(), volume.FileSystemType));
                WriteMessage(string.Format(StringTable.VolumeSizeLabel(), volume.LengthString));
                WriteMessage(string.Format(StringTable.VolumeUsedSpaceLabel(), volume.UsedSpaceString));
                WriteFormatted(StringTable.VolumeRequiredBySystemLabel(), volume.RequiredBySystem ? StringTable.True() : StringTable.False());

                var options = volume.BackupOptions;
                WriteMessage(StringTable.VolumeBackupOptionsLabel());
                WriteMessage(string.Format(StringTable.UseVssBackupOptionsLabel(), options.UseVss ? StringTable.True() : StringTable.False()));
                WriteMessage(string.Format(StringTable.KeepBitlockerBackupOptionsLabel(), options.KeepBitLocker ? StringTable.True() : StringTable.False()));

                // The exclude-rule caption appears only when the array is non-null and has at
                // least one rule; each rule prints its folder and mask.
                if (options.ExcludeRules != null && options.ExcludeRules.Length > 0)
                {
                    WriteMessage(StringTable.ListExcludeRulesLabel());
                    foreach (var excludeRule in options.ExcludeRules)
                    {
                        WriteFormatted(StringTable.ListExcludeRulePathMaskPattern(), excludeRule.Folder, excludeRule.Mask);
                    }
                }
            }
        }

        ShowBasePlanWithBackupTypeInfo(plan);

        WriteMessage(string.Format(StringTable.DiskImageBackupScheduled(), plan.Schedule.Enabled ? StringTable.True() : StringTable.False()));
        ShowScheduleItem(plan.Schedule);
        if (plan.UseFullSchedule)
        {
            WriteMessage(string.Format(StringTable.ForceFullBackupRunSchedule(), plan.ForceFullSchedule));
            ShowScheduleItem(plan.ForceFullSchedule);
        }
        WriteUsage();
        ShowShellExecuteInfo(plan);
    }

    /// <summary>
    /// SQL Server backup: instance, encryption and authentication, database selection, options,
    /// then three schedules: full, differential and transaction log.
    /// </summary>
    private void ShowBackupMssqlInfo(BackupDatabasePlan plan)
    {
        // Any exception inside is logged by its message and the rest of this section is skipped.
        // OnExecute still continues to the notifications section.
        try
        {
            ShowBasePlanInfo(plan);
            WriteMessage(string.Format(StringTable.SqlInstance(), plan.InstanceName));
            WriteMessage(string.Format(StringTable.ConnectionEncryption(), (plan.SecureConnection ? StringTable.EncryptTheConnection() : StringTable.DontEncryptTheConnection())));
            WriteMessage(string.Format(StringTable.SqlWindowsAuthentication(), (plan.WindowsAuthentication ? StringTable.WindowsAuthenticationOn() : StringTable.WindowsAuthenticationOff())));
            if (!plan.WindowsAuthentication)
            {
                WriteMessage(string.Format(StringTable.SqlUserName(), plan.UserName));
            }
            WriteMessage(string.Format(StringTable.DatabasesToBackupSelectType(), plan.DatabaseSelectionType));
            // Individual database names are listed only for the SelectDatabases selection type;
            // other types print just the selection type line.
            if (plan.DatabaseSelectionType == DatabaseSelectionType.SelectDatabases)
            {
                WriteMessage(StringTable.DatabasesToBackupList());
                foreach (string db in plan.Databases)
                {
                    WriteMessage(string.Format(StringTable.ListItemPattern(), db));
                }
            }

            WriteMessage(string.Format(StringTable.BackupWithCopyOnlyOption(), plan.CopyOnly));
            WriteMessage(string.Format(StringTable.VerifyBackup(), plan.Verify));
            ShowBasePlanWithBackupTypeInfo(plan);

            WriteMessage(string.Format(StringTable.BackupScheduled(), plan.Schedule.Enabled));
            ShowScheduleItem(plan.Schedule);

            // The differential and transaction-log schedules are always headed, but
            // ShowScheduleItem prints their details only when enabled.
            WriteMessage(string.Format(StringTable.DifferentialBackup(), plan.ScheduleDiff.Enabled));
            ShowScheduleItem(plan.ScheduleDiff);

            WriteMessage(string.Format(StringTable.TransactionalLogBackup(), plan.ScheduleTLog.Enabled));
            ShowScheduleItem(plan.ScheduleTLog);

            ShowShellExecuteInfo(plan);
        }
        catch (Exception x)
        {
            MessageLog.WriteError(x.Message, new string[0]);
        }
    }

    /// <summary>
    /// Prints the name and ID, then the storage. An empty HybridID means one storage connection;
    /// otherwise both the hybrid connection and the plan's regular connection are shown. The
    /// regular one uses the Azure storage strings.
    /// </summary>
    private void ShowBasePlanInfo(BaseBackupPlan plan)
    {
        WriteFormatted(StringTable.PlanName(), plan.Name);
        WriteFormatted(StringTable.PlanId(), plan.ID);

        // Each missing connection falls back to printing the stored ID with an unknown-storage
        // message instead of failing.
        if (plan.HybridID == Guid.Empty)
        {
            var connection = plan.GetActualConnection();
            if (connection == null)
            {
                WriteFormatted(StringTable.BackupStorageUnknown(), plan.ConnectionID);
            }
            else
            {
                WriteFormatted(StringTable.BackupStorageName(), connection.ToString(), connection.ID);
            }
        }
        else
        {
            var hyConnection = plan.GetActualHybridConnection();
            if (hyConnection == null)
            {
                WriteFormatted(StringTable.HybridBackupStorageUnknown(), plan.HybridID);
            }
            else
            {
                WriteFormatted(StringTable.HybridBackupStorageName(), hyConnection.DisplayName, hyConnection.ID);
            }
            var actConn = plan.GetActualConnection();
            if (actConn == null)
            {
                WriteFormatted(StringTable.AzureStorageUnknown(), plan.ConnectionID);
            }
            else
            {
                WriteFormatted(StringTable.AzureStorageName(), actConn.DisplayName, actConn.ID);
            }
        }
    }

    /// <summary>
    /// Lighter identity block used by restore and consistency-check plans: the connection is shown
    /// by its ToString text only, without ID or hybrid handling.
    /// </summary>
    private void ShowPlanInfo(BasePlan plan)
    {
        WriteFormatted(StringTable.PlanName(), plan.Name);
        WriteFormatted(StringTable.PlanId(), plan.ID);
        var connection = plan.GetActualConnection();
        if (connection == null)
        {
            WriteFormatted(StringTable.BackupStorageUnknown(), plan.ConnectionID);
        }
        else
        {
            WriteFormatted(StringTable.ConnectionName(), connection.ToString());
        }
    }

    /// <summary>
    /// Shared header for restore plans: sync flag, restore type details, an S3-only bandwidth or
    /// Glacier tier line, then WriteUsage.
    /// </summary>
    private void ShowBaseRestorePlanInfo(BaseRestorePlan plan)
    {
        WriteMessage(StringTable.RestoreSettings());
        WriteFormatted(StringTable.SyncBeforeRun(), plan.SyncBeforeRun ? StringTable.Yes() : StringTable.No());
        // RestoreType values other than the three handled here print no type line.
        switch (plan.RestoreType)
        {
            case RestoreType.FullStorage:
                WriteMessage(StringTable.RestoreCompleteStorage());
                break;
            // The backup-date and point-in-time lines need RestorePlan fields, so they print only
            // when the plan is a RestorePlan. The initial point in time prints for any plan.
            case RestoreType.Folder4d:
                var restorePlan = plan as RestorePlan;
                if (restorePlan != null)
                {
                    WriteFormatted(StringTable.Use4dVersionFromBackupDate(), restorePlan.UseBackupDate);
                    WriteFormatted(StringTable.VersionDate(), restorePlan.RestoreFromPointInTime.ToString(StringTable.VersionDatePattern()));
                }
                WriteFormatted(StringTable.VersionDateForInitialPointInTime(), plan.PointInTime.ToString(StringTable.VersionDatePattern()));
                break;
            case RestoreType.Selected:
                WriteMessage(StringTable.RestoreSelectedVersions());
                break;
        }

        // Only S3 connections get the extra line: a bandwidth-limit message when LimitRestore is
        // on, otherwise the Glacier restore tier.
        if (plan.GetActualConnection() is S3Connection)
        {
            if (plan.LimitRestore)
            {
                WriteMessage(StringTable.LimitRestoreBandwidth());
            }
            else
            {
                WriteFormatted(StringTable.GlacierRestoreTier(), plan.GlacierRestoreTier.ToString());
            }
        }
        WriteUsage();
    }

    /// <summary>
    /// Shared compression, encryption and storage class lines. Algorithm and key size are printed
    /// only when encryption is on.
    /// </summary>
    private void ShowBasePlanWithBackupTypeInfo(BaseBackupPlan plan)
    {
        WriteMessage(StringTable.BasicSettings());
        WriteMessage(string.Format(StringTable.CompressData(), plan.UseCompression ? StringTable.True() : StringTable.False()));
        WriteMessage(string.Format(StringTable.EncryptData(), plan.UseEncryption ? StringTable.True() : StringTable.False()));
        if (plan.UseEncryption)
        {
            WriteMessage(string.Format(StringTable.EncryptionType(), plan.EncryptionAlgorithm));
            WriteMessage(string.Format(StringTable.EncryptionKeySize(), plan.EncryptionKeySize));
        }
        WriteMessage(string.Format(StringTable.StorageClass(), plan.StorageClass));
    }

    /// <summary>
    /// File backup plan: storage, VSS and scan options, included items, exclusions and filters,
    /// data options, then the backup and forced-full schedules and actions. Any exception is logged
    /// and the rest of the section is skipped.
    /// </summary>
    private void ShowCloudPlanInfo(Plan plan)
    {
        try
        {
            ShowBasePlanInfo(plan);

            // A simple backup also prints its local custom path.
            WriteMessage(string.Format(StringTable.BackupNotSimple(), plan.IsSimple));
            if (plan.IsSimple)
            {
                WriteMessage(string.Format(StringTable.LocalFolder(), plan.CustomPath));
            }
            WriteMessage(string.Format(StringTable.Vss(), plan.AlwaysUseVSS));
            var useVSS = plan.VSSProviderID == BackupDiskImagePlan.GUID_DirectAccessVSS;
            WriteMessage(string.Format(StringTable.UseDirectAccessVss(), useVSS));
            WriteMessage(string.Format(StringTable.UseFastNtfsScan(), plan.UseFastNtfsScan));
            WriteMessage(string.Format(StringTable.BackupDifferentialFiles(), plan.UseDifferentialUpload));
            WriteMessage(StringTable.FoldersToBackupList());
            // Items is listed without a null or empty check; the excluded-file and excluded-folder
            // lists below are printed only when they have entries.
            foreach (var item in plan.Items)
            {
                WriteMessage(string.Format(StringTable.ListItemPattern(), item.Path));
            }
            if (plan.ExcludedItems != null && plan.ExcludedItems.Count > 0)
            {
                WriteMessage(StringTable.FilesNotToBackupList());
                foreach (var item in plan.ExcludedItems)
                {
                    WriteFormatted(StringTable.ListItemPattern(), item.Path);
                }
            }

            if (plan.ExcludeFodlerList != null && plan.ExcludeFodlerList.Count > 0)
            {
                WriteMessage(StringTable.FoldersNotToBackupList());
                foreach (var item in plan.ExcludeFodlerList)
                {
                    WriteFormatted(StringTable.ListItemPattern(), item);
                }
            }

            WriteMessage(string.Format(StringTable.FileFilterHeader(), plan.BackupFilter.FilterType));

            // Only include and exclusive filter types print a formatted filter list; any other
            // type prints just the header line.
            if (plan.BackupFilter.FilterType == FilterTypes.IncludeFilter)
            {
                WriteMessage(string.Format(StringTable.FileFilterHeaderInclude(), FilterFormatter.BuildString(plan.BackupFilter.Filters)));
            }

            if (plan.BackupFilter.FilterType == FilterTypes.ExlcusiveFilter)
            {
                WriteMessage(string.Format(StringTable.FileFilterHeaderExclude(), FilterFormatter.BuildString(plan.BackupFilter.Filters)));
            }

            WriteMessage(string.Format(StringTable.IncludeSystemAndHidden(), plan.BackupFilter.IncludeSystemAndHidden));
            // DateTime.MinValue means no cutoff is set; otherwise the stored UTC value is
            // converted to local time for display.
            if (plan.GetRealBackupOnlyAfterUTC() != DateTime.MinValue)
            {
                WriteMessage(string.Format(StringTable.BackupOnlyAfter(), plan.GetRealBackupOnlyAfterUTC().ToLocalTime()));
            }

            WriteMessage(string.Format(StringTable.FilesCompressData(), plan.UseCompression));
            WriteMessage(string.Format(StringTable.FilesEncryptData(), plan.UseEncryption));
            if (plan.UseEncryption)
            {
                WriteMessage(string.Format(StringTable.FilesEncryptionType(), plan.EncryptionAlgorithm));
            }

            WriteMessage(string.Format(StringTable.FilesStorageClass(), plan.StorageClass));

            WriteMessage(string.Format(StringTable.BackupScheduled(), plan.Schedule.Enabled));
            ShowScheduleItem(plan.Schedule);

            // Unlike the other backup kinds, the forced-full schedule here is always headed,
            // without checking UseFullSchedule.
            WriteMessage(string.Format(StringTable.ForceFullBackupRunSchedule(), plan.ForceFullSchedule.Enabled));
            ShowScheduleItem(plan.ForceFullSchedule);

            WriteUsage();

            ShowShellExecuteInfo(plan);
        }
        catch (Exception x)
        {
            MessageLog.WriteError(x.Message, new string[0]);
        }
    }

    /// <summary>
    /// Disabled schedules print nothing. An enabled schedule's ToString text is split on
    /// Environment.NewLine, and each piece becomes a list item. Empty pieces are kept by
    /// StringSplitOptions.None, so "Daily\r\n\r\nAt 10:00" on Windows yields three items, one of
    /// them blank.
    /// </summary>
    private void ShowScheduleItem(ScheduleSettings schedule)
    {
        if (schedule.Enabled)
        {
            var lines = schedule.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                WriteFormatted(StringTable.ListItemPattern(), line);
            }
        }
    }

    /// <summary>
    /// Prints the pre and post actions when present and enabled, then the chained next plan if one
    /// is set.
    /// </summary>
    private void ShowShellExecuteInfo(BasePlan plan)
    {
        if (plan.Actions != null)
        {
            if (plan.Actions.Pre != null && plan.Actions.Pre.Enabled)
            {
                WriteMessage(StringTable.LaunchActionCommandInformationCaption());
                WriteFormatted(StringTable.ItemPattern(), plan.Actions.Pre.FullCommandLine);
                // Timeout is taken as whole seconds: a value of 90 displays as 00:01:30.
                WriteFormatted(StringTable.TimeoutPattern(), new TimeSpan(0, 0, plan.Actions.Pre.Timeout));
                WriteFormatted(StringTable.TerminateOnFailureParameter(), plan.Actions.Pre.TerminateOnFailure);
            }
            if (plan.Actions.Post != null && plan.Actions.Post.Enabled)
            {
                WriteMessage(StringTable.PostActionCommandInformationCaption());
                WriteFormatted(StringTable.ItemPattern(), plan.Actions.Post.FullCommandLine);
                WriteFormatted(StringTable.TimeoutPattern(), new TimeSpan(0, 0, plan.Actions.Post.Timeout));
                WriteFormatted(StringTable.RunIfBackupFailure(), plan.Actions.Post.RunOnBackupFailure ? StringTable.True() : StringTable.False());
            }
        }

        // The chained plan is looked up by its stored ID through PlanManager.FindPlan.
        if (plan.NextExectutionPlan.HasValue)
        {
            WriteMessage(StringTable.NextPlanCaption());
            var nextPlan = PlanManager.FindPlan(plan.NextExectutionPlan.Value);
            var uid = StringTable.PlanUidCaption() + plan.NextExectutionPlan.Value;
            // If the chained plan no longer exists, only the caption and ID are printed; otherwise
            // its name is shown together with that ID text.
            var info = nextPlan == null
                ? uid :
                string.Format(StringTable.NextPlanNameAndUidCaption(), nextPlan.Name, uid);

            WriteFormatted(StringTable.NameCaption(), info);
            WriteFormatted(StringTable.ExecuteOnlyIfSuccessCaption(), plan.ExecuteNextPlanOnlyIfSucces);
        }
    }
}
