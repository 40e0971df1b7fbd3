/*
 * Lists local disks and their volumes. OnExecute creates a DiskInfoProvider and passes its disks
 * to DumpDiskInfo. DumpDiskInfo filters them by disk id and by volume options, writes text rows
 * through WriteTableRow and records each disk and volume in DiskListOutput. AddDefaultOptions then
 * serialises DiskListOutput in structured mode and clears it. CanExecute rejects the one option
 * combination that is not allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.DiskImage;
using TorbeRo.Backup.DiskImage.data;

public class DiskListCommand : CommandBase {
    protected CommandOption SystemVolumesOnly;
    protected CommandOption DiskIdOption;
    private CommandOption m_allVolumes;
    private CommandOption m_fixedOnly;
    #region CommandBase overrides

    public CommandOption CreateCommandWord() {
        CommandWord = new CommandOption(StringTable.GetDiskListArgKey(), StringTable.GetDiskListDescription());
        return CommandWord;
    }

    protected override string GetCommandName() {
        return StringTable.GetDiskListCommandName();
    }

    protected override void OnExecute() {
        // If the provider cannot be created, the error is logged, output is flushed and
        // AddDefaultOptions is not reached.
        DiskInfoProvider monitor = null;
        try
        {
            monitor = new DiskInfoProvider();
        }
        catch (Exception ex) 
        {
            MessageLog.WriteError(ex.Message, new string[0]);
            FlushOutput();
            return;
        }

        // Any filtering by disk id happens afterwards, in DumpDiskInfo.
        var disks = monitor.GetDisks(null);
        DumpDiskInfo(disks);

        AddDefaultOptions();
    }

    private void DumpDiskInfo(IEnumerable<DiskInfoCommunication> disks) {
        // There are eight labels, and their order must match the eight values passed to
        // WriteTableRow, which throws when the counts differ.
        var clParams = new[]
        {
            StringTable.GetVolumeMountPointsLabel(),
            StringTable.GetVolumeSupportedLabel(),
            StringTable.GetVolumeRequiredBySystemLabel(),
            StringTable.GetVolumeDriveTypeLabel(),
            StringTable.GetVolumeFileSystemLabel(),
            StringTable.GetVolumeIdentityLabel(),
            StringTable.GetVolumeLengthLabel(),
            StringTable.GetVolumeUsedSpaceLabel()
        };

        // The first disk is written without a leading newline, and each later disk is preceded by
        // Environment.NewLine.
        bool everyOtherDisk = true;

        // A filter value that is not a Guid is reported as invalid, and no disk is listed.
        if (DiskIdOption.IsSpecified()) {
            Guid guid;
            if (!Guid.TryParse(DiskIdOption.GetValue(), out guid)) {
                MessageLog.WriteError(Resources.strInvalidValueInParameter, DiskIdOption.Name);
                // Nothing is added to DiskListOutput on this path, but OnExecute still calls
                // AddDefaultOptions afterwards.
                return;
            }
            // A valid id that matches no disk produces no output and no error.
            disks = disks.Where(d => d.DiskId == guid);
        }

        foreach (var disk in disks) {
            if (!everyOtherDisk) {
                WriteOutput(Environment.NewLine);
            }
            else {
                everyOtherDisk = false;
            }

            IEnumerable<VolumeInfoCommunication> vols = disk.Volumes;

            // The filters combine. With both options set, a volume must be Supported and
            // RequiredBySystem to be listed.
            // Without the all-volumes option, only Supported volumes are listed.
            if (m_fixedOnly.IsSpecified() || !m_allVolumes.IsSpecified())
                vols = vols.Where(v => v.Supported);

            if (SystemVolumesOnly.IsSpecified()) {
                vols = vols.Where(v => v.RequiredBySystem);
            }

            // ToList evaluates the deferred filters once, before any writes.
            var supportedVols = vols.ToList();

            WriteMessage(disk.ToString() + StringTable.GetDiskIdSeparator() + disk.DiskId);

            // The disk is added whatever the output mode. The volume loop appends to the last
            // entry in Disks, so this Add must come before that loop.
            DiskListOutput.Disks.Add(new ListDiskInfo.Disk(disk.DiskNumber, disk.DriveType, disk.Capacity, disk.Model, disk.DiskId));

            foreach (var vol in supportedVols) {
                // WriteTableRow returns at once in structured mode, so text rows appear only in
                // text mode, while DiskListOutput is filled in both modes.
                WriteTableRow(
                    StringTable.CachedString546(),
                    ' ',
                    clParams,
                    vol.MountPointsInfo,
                    vol.Supported.ToString(),
                    vol.RequiredBySystem.ToString(),
                    vol.DriveType,
                    vol.FileSystemType.ToString(),
                    vol.WindowsVolumeIdentity.ToString(),
                    vol.LengthString,
                    vol.UsedSpaceString
                );

                DiskListOutput.Disks[DiskListOutput.Disks.Count - 1].Volumes.Add(
                    new ListDiskInfo.Volume(vol.MountPoints, vol.Supported, vol.RequiredBySystem, vol.DriveType, vol.FileSystemType, vol.WindowsVolumeIdentity, vol.Length, vol.UsedSpace));
            }
        }
    }

    protected override void InitializeCommand() {
        m_allVolumes = new CommandOption(StringTable.GetAllArgKey(), StringTable.GetAllArgDescription(), true);
        m_allVolumes.GetAliases().Add(StringTable.CachedString467());
        base.GetOutputWriter().Add(m_allVolumes);

        m_fixedOnly = new CommandOption(StringTable.GetFixedArgKey(), StringTable.GetFixedArgDescription(), true);
        m_fixedOnly.GetAliases().Add(StringTable.GetFixedArgValue());
        base.GetOutputWriter().Add(m_fixedOnly);

        DiskIdOption = new CommandOption(StringTable.GetFilterArgKey(), StringTable.GetDiskIdDescription());
        DiskIdOption.GetAliases().Add(StringTable.CachedString535());
        base.GetOutputWriter().Add(DiskIdOption);

        SystemVolumesOnly = new CommandOption(StringTable.CachedString410(), StringTable.GetSystemArgDescription(), true);
        SystemVolumesOnly.GetAliases().Add(StringTable.GetSystemArgValue());
        base.GetOutputWriter().Add(SystemVolumesOnly);

        base.AddDefaultOptions();
        base.InitializeCommand();
    }

    /// <summary>
    /// Execution is refused only when all three options are given together, so any two of them are
    /// accepted. The message is built from the all-volumes name followed by the other two names,
    /// placed into a format string.
    /// </summary>
    protected override bool CanExecute() {
        if (m_allVolumes.IsSpecified() && m_fixedOnly.IsSpecified() && SystemVolumesOnly.IsSpecified()) {
            MessageLog.WriteError(StringTable.GetOptionsConflictPrefix() + m_allVolumes.Name + string.Format(StringTable.GetOptionsConflictFormat(), m_fixedOnly.Name, SystemVolumesOnly.Name), new string[0]);
            return false;
        }

        return true;
    }

    #endregion

    /// <summary>
    /// Labels and values pair up by index and must have the same count. Each label is padded to the
    /// longest label plus one space. With labels of length 10 and 6, that adds 1 and 5 spaces, so
    /// values line up. Nothing is written with structured output.
    /// </summary>
    public void WriteTableRow(string lpszMask, char chSpace, string[] lpszParams, params string[] p_values) {
        if (CommandContext.IsStructuredOutput) 
        {
            return;
        }

        if (p_values.Length != lpszParams.Length) {
            throw new InvalidOperationException(StringTable.GetTableRowMismatchMessage());
        }

        // An empty label array makes Max throw before anything is written.
        int nLen = lpszParams.Max(item => item.Length);

        for (int i = 0; i < lpszParams.Length; i++) {
            var str = lpszParams[i];
            var value = p_values[i];
            this.WriteOutput(lpszMask);
            this.WriteOutput(str);

            // num is at least 1, because nLen is at least str.Length.
            int num = ((nLen + 1) - str.Length);
            string text = new string(chSpace, num);
            this.WriteOutput(text);
            this.WriteOutput(value);
            // WriteUsage ends each label/value row, and it is called once more after the loop.
            this.WriteUsage();
        }

        this.WriteUsage();
    }

    /// <summary>
    /// Only with structured output: serialises the collected result, errors and warnings to stdout. It
    /// then clears DiskListOutput so the next run starts empty.
    /// </summary>
    public void AddDefaultOptions() {
        if (CommandContext.IsStructuredOutput) {
            DiskListOutput.Result = GetResultMessage();
            DiskListOutput.Errors = CommandContext.ErrorOutput.Errors;
            DiskListOutput.Warnings = CommandContext.ErrorOutput.Warnings;
            CommandContext.OutputText = OutputFormatter<ListDiskInfo>.GetString(DiskListOutput, CommandContext.IsJsonFormat);
            CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
            CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
            DiskListOutput.Clear();
        }
    }

    /// <summary>
    /// Collects the disks and volumes of one run and is emptied by AddDefaultOptions in structured
    /// mode.
    /// </summary>
    public ListDiskInfo DiskListOutput = new ListDiskInfo();
}
