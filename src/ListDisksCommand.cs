/*
 * Lists the disks found in a backup account's disk-image backups, writing one line per backup
 * followed by a line for each enabled disk and, on request, a table for each volume.
 * InitializeCommand registers the options, and CanExecute checks them, resolves the account and
 * builds the BackupSession in m_connectionHandler. OnExecute registers share credentials and
 * connects a share when needed, fetches backups through GetIbbBackups and passes each to
 * DisplayBackupInfo. Every displayed disk goes into the flat DiskOutput list together with its
 * backup's type and date; AddDefaultOptions serialises that list in structured mode and clears it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using App.Resources;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.BackupBrowser.DiskImage;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.DiskImage.data;
using TorbeRo.Base.CommandLine;

public class ListDisksCommand : CommandBase
{
    /// <summary>
    /// From the Verify plan template; CanExecute needs this or targetOption to find the account.
    /// </summary>
    protected CommandOption sourceOption;
    /// <summary>
    /// From the Cleanup plan template; either account option is enough.
    /// </summary>
    protected CommandOption targetOption;
    /// <summary>
    /// When specified, each enabled volume is written as a table and recorded under its disk.
    /// </summary>
    private CommandOption arg_Folder;
    protected CommandOption backupNameOption;
    protected CommandOption restoreTypeOption;
    /// <summary>
    /// Assigned by InitConnectionHandler in CanExecute and read by OnExecute and GetIbbBackups.
    /// </summary>
    private BackupSession m_connectionHandler;
    /// <summary>
    /// Account found in CanExecute, replaced by a Clone with the given BackupPath when PathOption
    /// is present.
    /// </summary>
    private BaseConnection m_source;
    /// <summary>
    /// Keeps only RequiredBySystem volumes when specified.
    /// </summary>
    protected CommandOption requiredVolumesOnly;
    /// <summary>
    /// Optional GUID restricting the listing to one disk.
    /// </summary>
    protected CommandOption diskIdOption;
    /// <summary>
    /// Hidden option; its value is always placed in the share credentials registered by OnExecute,
    /// even when it was not given.
    /// </summary>
    protected CommandOption loginOption;
    protected CommandOption passwordOption;
    /// <summary>
    /// True only after OnExecute connects a share, which limits the disconnect in the finally block
    /// to that case.
    /// </summary>
    private bool _connected;

    /// <summary>
    /// Each call replaces CommandWord with a new option.
    /// </summary>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(Localization.StringTable.ListDisksAccountName(), Localization.StringTable.ListDisksAccountDescription() + Environment.NewLine);
        return CommandWord;
    }

    /// <summary>
    /// A flat list of disks across all displayed backups; each entry repeats its backup's type and
    /// date.
    /// </summary>
    public ListDiskInfo DiskOutput = new ListDiskInfo();

    protected override string GetCommandName()
    {
        return Localization.StringTable.ImageCommandName();
    }

    protected override void OnExecute()
    {
        // A share is connected when a path was given or when the account or the session's
        // connection is restore-only.
        if (PathOption.IsSpecified() || m_source.IsRestoreOnly || m_connectionHandler.GetConnection().IsRestoreOnly)
        {
            // Set before the try, so the finally block disconnects all shares after the listing.
            _connected = true;
            var networkShare = ShareResolver.GetNetworkShare(m_connectionHandler.GetConnection());
            // The default share password string is used when no password option was given.
            var password = passwordOption.IsSpecified() ? passwordOption.GetValue() : Localization.StringTable.DefaultSharePassword();
            var settings = new TorbeRo.Client.Options.NetworkCredentialsSettings()
                               {
                                   Share = networkShare,
                                   Login = loginOption.GetValue(),
                                   Password = password
                               };
            // Unlike the login check in ListBackupsCommand, credentials are added here in every
            // case, before the connect call that follows.
            EngineSettings.Instance.NetworkShares.Add(settings);          
            EngineSettings.Instance.FindShareAndConnect(ShareResolver.GetNetworkShare(m_connectionHandler.GetConnection()));
        }

        // The share is disconnected however the listing ends.
        try
        {
            // No restore type lists all images; the to-disk value selects one version by name; the
            // all-disks value, the only other one CanExecute accepts, falls into the else and
            // selects ImagesAsVhd, the last complete image only.
            var restoreType = RestoreType.ImagesByDiskId;
            if (restoreTypeOption.IsSpecified())
            {
                if (restoreTypeOption.GetValue() == Localization.StringTable.RestoreToDiskValue())
                    restoreType = RestoreType.ImagesToDisk;
                else
                    restoreType = RestoreType.ImagesAsVhd;
            }

            // Both null and an empty list lead to the notice below.
            var ibbBackups = GetIbbBackups(restoreType); 

            if (ibbBackups != null && ibbBackups.Count > 0)
            {
                foreach (var ibbBackup in ibbBackups)
                {
                    // Only enabled disks are passed on, with the UTC date converted to local time.
                    var disksToRestore = ibbBackup.DiskInfo.Where(x => x.Enabled);
                    DisplayBackupInfo(disksToRestore, ibbBackup.IsFull,ibbBackup.ModifyDateUTC.ToLocalTime());
                }
                // Emits DiskOutput in structured mode only; the return skips the no-disks notice.
                AddDefaultOptions();
                return;
            }

            // Also shown when the requested backup version is not found.
            MessageLog.WriteNotice(Localization.StringTable.NoDisksFoundMessage(), new string[0]);
            FlushOutput();
        }
        finally
        {
            // DisconnectAllShares drops every connected share.
            DisconnectShare(_connected);
        }
    }

    private void DisconnectShare(bool connected)
    {
        if (connected)
            EngineSettings.Instance.DisconnectAllShares();
    }

    private void DisplayBackupInfo(IEnumerable<DiskInfoCommunication> disks, bool isFull, DateTime backupDate)
    {
        // The label order must match the values array built per volume; WriteTable throws on a
        // length mismatch.
        var displayNames = new[]
                            {
                                Localization.StringTable.MountPointsLabel(),
                                Localization.StringTable.SupportedLabel(),
                                Localization.StringTable.RequiredBySystemLabel(),
                                Localization.StringTable.DriveTypeLabel(),
                                Localization.StringTable.FileSystemLabel(),
                                Localization.StringTable.VolumeIdentityLabel(),
                                Localization.StringTable.LengthLabel(),
                                Localization.StringTable.UsedSpaceLabel()
                            };
        
        // Stays true until the first disk, so the newline that separates disks is not written
        // before the first one.
        var shortInfo = true;
        var strBackupType = isFull ? Localization.StringTable.FullBackupType() : Localization.StringTable.IncrementalBackupType();

        // If no disk matches, only the header line is written and nothing is added to DiskOutput.
        if (diskIdOption.IsSpecified())
        {
            // CanExecute has refused a value that is not a GUID. If no disk matches, only the
            // header line is written.
            var backupSetId = Guid.Parse(diskIdOption.GetValue());
            disks = disks.Where(x => x.DiskId == backupSetId);
        }
        var backupName = DiskInfoHelper.GetBackupName(disks, false);

        // The type is padded to 12 characters so the dates line up: a 4-character type gets 8
        // trailing spaces. The date is written in the current culture's default format.
        WriteMessage(strBackupType.PadRight(12, ' ') + backupDate + Localization.StringTable.SnapshotDateLabel() + backupName);
        foreach (var disk in disks)
        {
            if (!shortInfo)
                WriteOutput(Environment.NewLine);
            else
                shortInfo = false;

            // filter volumes
            IEnumerable<VolumeInfoCommunication> volumes = disk.Volumes;
            // The filter applies to both the table and DiskOutput.
            if (requiredVolumesOnly.IsSpecified())
                volumes = volumes.Where(x => x.RequiredBySystem);

            // Materialised once before the per-volume loop.
            var volumesToDisplay = volumes.ToList();            

            // backup id
            WriteMessage(Localization.StringTable.DiskPrefix() + disk.ToString() + Localization.StringTable.DiskIdLabel() + disk.DiskId);
            // The backup date is stored through DateTime.ToString() as local time in the current
            // culture, unlike the UTC OutputDateFormat used by ListBackupsCommand.
            DiskOutput.Disks.Add(new ListDiskInfo.Disk(disk.DiskNumber,disk.DriveType,disk.Capacity, disk.Model,disk.DiskId, strBackupType, backupDate.ToString()));


            // Without this option volumes are neither printed nor recorded.
            if (arg_Folder.IsSpecified())
            {
                foreach (var volumeInfoCommunication in volumesToDisplay)
                {
                    // Disabled volumes are skipped.
                    if (volumeInfoCommunication.Enabled)
                    {
                        var prefix = Localization.StringTable.CachedString546();
                        const char paddingChar = ' ';
                        var names = displayNames;
                        var values = new string[]
                                         {
                                             volumeInfoCommunication.MountPointsInfo,
                                             volumeInfoCommunication.Supported.ToString(),
                                             volumeInfoCommunication.RequiredBySystem.ToString(),
                                             volumeInfoCommunication.DriveType,
                                             volumeInfoCommunication.FileSystemType.ToString(),
                                             volumeInfoCommunication.WindowsVolumeIdentity.ToString(),
                                             volumeInfoCommunication.LengthString,
                                             volumeInfoCommunication.UsedSpaceString
                                         };
                        
                        // WriteTable does nothing in structured mode, so the DiskOutput entry
                        // below is then the only record.
                        WriteTable(prefix, paddingChar, names, values);
                        
                        // Count - 1 is the disk added just above for this loop pass.
                        DiskOutput.Disks[DiskOutput.Disks.Count - 1].Volumes.Add(new ListDiskInfo.Volume(volumeInfoCommunication.MountPoints, volumeInfoCommunication.Supported, volumeInfoCommunication.RequiredBySystem, volumeInfoCommunication.DriveType, volumeInfoCommunication.FileSystemType, volumeInfoCommunication.WindowsVolumeIdentity, volumeInfoCommunication.Length, volumeInfoCommunication.UsedSpace));
                    }
                }
            }
        }
    }

    /// <summary>
    /// base. is needed here: this class's own AddDefaultOptions writes the structured result
    /// instead.
    /// </summary>
    protected override void InitializeCommand()
    {
        // The Verify and Cleanup templates supply the two account options.
        var factory = new PlanFactory();

        sourceOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Verify);
        base.GetOutputWriter().Add(sourceOption);
        targetOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Cleanup);
        base.GetOutputWriter().Add(targetOption);

        // restoreTypeOption and backupNameOption are created here and must exist before CanExecute
        // reads them.
        AddOptions(base.GetOutputWriter());

        PathOption = new CommandOption(Localization.StringTable.FullPathOptionName(), Localization.StringTable.CachedString516());
        base.GetOutputWriter().Add(PathOption);

        arg_Folder = new CommandOption(Localization.StringTable.VolumesOptionName(), Localization.StringTable.VolumesOptionDescription());
        base.GetOutputWriter().Add(arg_Folder);

        // Same option name as ListBackupsCommand, with the list-specific description.
        diskIdOption = new CommandOption(Localization.StringTable.DiskIdOptionName(), Localization.StringTable.DiskIdListOptionDescription());
        diskIdOption.GetAliases().Add(Localization.StringTable.CachedString535());
        base.GetOutputWriter().Add(diskIdOption);

        requiredVolumesOnly =
            new CommandOption(Localization.StringTable.CachedString410(), Localization.StringTable.RequiredVolumesDescription(), true);
        requiredVolumesOnly.GetAliases().Add(Localization.StringTable.RequiredVolumesValue());
        base.GetOutputWriter().Add(requiredVolumesOnly);

        loginOption = new CommandOption(Localization.StringTable.LoginOptionName(), Localization.StringTable.LoginOptionDescription());
        loginOption.GetAliases().Add(Localization.StringTable.CachedString510());
        // Hidden from help, like the password option.
        loginOption.SetVisible(false);
        base.GetOutputWriter().Add(loginOption);

        passwordOption = new CommandOption(Localization.StringTable.PasswordOptionName(), Localization.StringTable.PasswordOptionDescription());
        passwordOption.GetAliases().Add(Localization.StringTable.PasswordValueTip());
        passwordOption.SetVisible(false);
        // The password value is masked.
        passwordOption.SetMasked(true);
        base.GetOutputWriter().Add(passwordOption);

        // Unlike ListBackupsCommand, base.InitializeCommand is not called after the options are
        // added.
        base.AddDefaultOptions();
    }

    protected override bool CanExecute()
    {
        // Either account option satisfies this check; the error names both.
        if (!sourceOption.IsSpecified() && !targetOption.IsSpecified())
        {
            var factory = new PlanFactory();
            var message = Localization.StringTable.SourceRequiredMessage();
            var requiredArguments = new string[] { factory.GetPlanTemplate(PlanFactory.PlanKind.Verify).Name, factory.GetPlanTemplate(PlanFactory.PlanKind.Cleanup).Name };
            MessageLog.WriteError(message, requiredArguments);
            return false;
        }

        // Only all-disks and to-disk are accepted; to-disk also needs a non-empty backup version.
        if (restoreTypeOption.IsSpecified() && restoreTypeOption.GetValue() != Localization.StringTable.RestoreAllDisksValue())
        {
            if (restoreTypeOption.GetValue() == Localization.StringTable.RestoreToDiskValue())
            {
                if (!backupNameOption.IsSpecified())
                {
                    MessageLog.WriteError(Localization.StringTable.BackupVersionRequiredMessage(), new string[0]);
                    return false;
                }
                if (!backupNameOption.HasValue())
                {
                    MessageLog.WriteError(Localization.StringTable.BackupVersionEmptyMessage(), new string[0]);
                    return false;
                }
            }
            else
            {
                MessageLog.WriteError(Localization.StringTable.RestoreToVhdNotSupportedMessage(), new string[0]);
                return false;
            }
        }

        Guid diskId;
        // Validated here so that Guid.Parse in DisplayBackupInfo cannot throw.
        if (diskIdOption.IsSpecified() && !Guid.TryParse(diskIdOption.GetValue(), out diskId))
        {
            MessageLog.WriteError(Resources.strInvalidValueInParameter, diskIdOption.Name);
            return false;
        }

        // A null lookup keeps any earlier m_source; CanExecute fails if there is none.
        var source = FindAccountByNameOrId(sourceOption, targetOption, false);
        if (source != null)
        {
            m_source = source;
        }

        if (m_source != null)
        {
            var checkNetworkShare = true;
            if (PathOption.IsSpecified())
            {
                // BackupPath is set on the object returned by Clone, which then becomes m_source.
                var fullPathConnection = m_source.Clone();
                fullPathConnection.BackupPath = PathOption.GetValue();
                m_source = fullPathConnection;
                EngineSettings.Instance.FindShareAndConnect(ShareResolver.GetNetworkShare(fullPathConnection));
                // The share is already connected, so the session skips its own network-share
                // check.
                checkNetworkShare = false;
            }
            InitConnectionHandler(m_source, checkNetworkShare);
        }
        else
            return false;

        // Base checks run only once the session exists.
        return base.CanExecute();
    }

    private void InitConnectionHandler(BaseConnection connection, bool checkNetworkShare)
    {
        // Non-interactive session: offline connection, prompts and password change are all turned
        // off, and licence and edition data come from EditionInfo.
        m_connectionHandler = new BackupSession(connection, checkNetworkShare, false);
        m_connectionHandler.SetAllowConnectOffline(false);
        m_connectionHandler.SetNetworkCredentialRequired(EditionInfo.DefaultNetworkCredentialRequired());
        m_connectionHandler.SetNeedChangePassword(false);
        m_connectionHandler.SetRequestNetworkCredentials(false);
        m_connectionHandler.SetDiscloseDecrypt(false);
        m_connectionHandler.SetVerifyGoogleAuth(false);
        m_connectionHandler.SetInteractive(false);
        m_connectionHandler.SetLicenseLimits(EditionInfo.GetLicenseLimits());
        m_connectionHandler.SetEditionFeatures(EditionInfo.GetEditionFeatures());
    }

    private List<DiskImageBackup> GetIbbBackups(RestoreType restoreType)
    {
        // The third argument is true when the session's password is not encoded.
        var backupBrowser = BackupBrowserFactory.Create(m_connectionHandler.GetConnection(),
            m_connectionHandler.GetPassword(), !m_connectionHandler.IsPasswordEncoded());

        // The two single-backup branches return a list of zero or one item.
        switch (restoreType)
        {
            case  RestoreType.ImagesByDiskId: return backupBrowser.GetDiskImageBackups();
            case  RestoreType.ImagesToDisk:
                var backupsToRestore = new List<DiskImageBackup>();
                var ibbBackup = backupBrowser.GetDiskImageByVersion(backupNameOption.GetValue());
                if (ibbBackup != null)
                    backupsToRestore.Add(ibbBackup);
                return backupsToRestore;
            case  RestoreType.ImagesAsVhd:
                var backupsToRestore2 = new List<DiskImageBackup>();
                var ibbBackup2 = backupBrowser.GetLastCompleteDiskImage();
                if (ibbBackup2 != null)
                    backupsToRestore2.Add(ibbBackup2);
                return backupsToRestore2;
            // Not reached for the values OnExecute produces.
            default: throw new ArgumentOutOfRangeException("restoreType");
        }
    }

    public void AddOptions(OutputWriter writer)
    {
        restoreTypeOption = new CommandOption(Localization.StringTable.CachedString512(), Localization.StringTable.RestoreTypeDescription(), Localization.StringTable.RestoreTypeValues());
        writer.Add(restoreTypeOption);

        // Sample current date and time values for the version description, fixed when the options
        // are created.
        var shortDateTime = DateTime.Now.ToShortDateString() + Localization.StringTable.DateTimeSeparator() + DateTime.Now.ToShortTimeString();
        var longDateTime = DateTime.Now.ToShortDateString() + Localization.StringTable.DateTimeSeparator() + DateTime.Now.ToLongTimeString();
        backupNameOption = new CommandOption(Localization.StringTable.BackupVersionOptionName(), string.Format(Localization.StringTable.BackupVersionDescriptionFormat(), shortDateTime, longDateTime));
        writer.Add(backupNameOption);
    }

    public void WriteTable(string prefix, char paddingChar, string[] names, params string[] values)
    {
        // Returns without writing in structured mode.
        if (CommandContext.IsStructuredOutput)
            return;

        if (values.Length != names.Length)
            throw new InvalidOperationException(Localization.StringTable.ColumnCountMismatchMessage());

        // Pads every label to the longest plus one: with labels of 5 and 9 characters, the pad
        // lengths are 5 and 1. Max throws on an empty names array.
        var nameWidth = names.Max(x => x.Length);
        for (var index = 0; index < names.Length; index++)
        {
            var name = names[index];
            WriteOutput(prefix);
            WriteOutput(name);
            WriteOutput(new string(paddingChar, nameWidth - name.Length + 1));
            WriteOutput(values[index]);
            WriteUsage();
        }
        // An extra line break closes the table.
        WriteUsage();
    }

    /// <summary>
    /// Hides the base AddDefaultOptions called in InitializeCommand and acts only in structured
    /// mode.
    /// </summary>
    public void AddDefaultOptions()
    {
        if (!CommandContext.IsStructuredOutput)
            return;

        DiskOutput.Result = GetResultMessage();
        // The cast to OutputObjectBase throws if ErrorOutput is of another type.
        DiskOutput.Errors = ((OutputObjectBase)CommandContext.ErrorOutput).Errors;
        DiskOutput.Warnings = ((OutputObjectBase)CommandContext.ErrorOutput).Warnings;
        CommandContext.OutputText = OutputFormatter<ListDiskInfo>.GetString(DiskOutput, CommandContext.IsJsonFormat);
        CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
        CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
        // Cleared after output, so disks do not carry over to a later run.
        DiskOutput.Clear();
    }
}
