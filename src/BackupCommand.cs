/*
 * Prints a diagnostic dump of the machine's disks and volumes, plus the lists of supported disk
 * formats, disk types and BIOS types, after parsing the command's arguments. ParseArguments stops
 * early if base parsing fails or if a RecoveryCommand cannot add its default options. Otherwise it
 * makes several passes: disks from SharedDiskInfoProvider, disks opened through DiskCatalog with
 * their partition tables, a DynamicDiskManager dump built from the dynamic ones among those disks,
 * and volumes from ConfigCatalog. The disks list opened in the DiskCatalog pass is reused to build
 * the dynamic disk dump. The only state the class holds itself is the CommandWord option set by
 * CreateCommandWord.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

using DiscUtils;
using DiscUtils.LogicalDiskManager;

using TorbeRo.Backup.DiskImage.data;

using App.Resources;

/// <summary>
/// All output goes through the WriteMessage and WriteFormatted helpers, with every text or format
/// string taken from StringTable.
/// </summary>
internal class BackupCommand : CommandBase {
    /// <summary>
    /// Each call builds a new option and overwrites CommandWord, so the last call's option is the
    /// one kept.
    /// </summary>
    public CommandOption CreateCommandWord() {
        var option = new CommandOption(StringTable.hW(), StringTable.hw());
        // The option is built and stored but marked not visible.
        option.SetVisible(false);
        CommandWord = option;
        return CommandWord;
    }
    /// <summary>
    /// Returns false on every call, with no dependence on arguments or state.
    /// </summary>
    protected override bool UsesMasterPasswordOption() {
        return false;
    }
    public void ParseArguments(string[] argumentsArray) {
        // If base parsing fails, pending output is flushed and the method returns, so none of the
        // dump below is produced.
        if (!base.ParseArguments(argumentsArray)) {
            CommandBase.FlushOutput();
            return;
        }

        // This RecoveryCommand is used only for the AddDefaultOptions check. If that call returns
        // false, a single message is written and the method returns before any disk is queried.
        var recovery = new RecoveryCommand();

        if (!recovery.AddDefaultOptions()) {
            WriteMessage(StringTable.hX());
            return;
        }

        // First pass: disk descriptions from the shared provider singleton, printed with their
        // nested volumes.
        List<DiskInfoCommunication> all_disks = SharedDiskInfoProvider.GetInstance().GetAllDisks();

        foreach (DiskInfoCommunication memory in all_disks) {
            WriteMessage(StringTable.hx());
            WriteFormatted(StringTable.hY(), memory.ToString ());
            WriteFormatted(StringTable.hy(), memory.Capacity);
            WriteFormatted(StringTable.hZ(), memory.DriveType);
            WriteFormatted(StringTable.hz(), memory.Model);
            WriteFormatted(StringTable.IA(), memory.Geometry.ToString ());
            WriteFormatted(StringTable.Ia(), memory.PartitionTableType.ToString ());

            // Each volume prints its BIOS-style fields, then one line per extent and one per mount
            // point, then its GUID-style fields. Both groups are printed whatever the disk's
            // partition table type is.
            foreach (VolumeInfoCommunication volume_info in memory.Volumes) {
                WriteMessage(StringTable.hx());
                WriteFormatted(StringTable.IB(), volume_info.MountPointsInfo, volume_info.TypeAsString);
                WriteFormatted(StringTable.Ib(), volume_info.IsBoot);
                WriteFormatted(StringTable.IC(), volume_info.Identity);
                WriteFormatted(StringTable.Ic(), volume_info.WindowsVolumeIdentity);

                //biosPartitionInfo
                WriteFormatted(StringTable.ID(), volume_info.Supported);
                WriteFormatted(StringTable.Id(), volume_info.BiosType);
                WriteFormatted(StringTable.IE(), volume_info.BiosIsActive);
               
               
                WriteFormatted(StringTable.Ib(), volume_info.IsBoot);
                WriteFormatted(StringTable.Ie(), volume_info.DriveType);
                WriteFormatted(StringTable.IF(), volume_info.FileSystemType);
                WriteFormatted(StringTable.If(), volume_info.Length);

                foreach (ExtentCommunication extent_inf in volume_info.Extent) {
                    // Each extent line carries disk number, start offset and length, so a volume
                    // spanning two disks prints two lines.
                    WriteFormatted(StringTable.IG(), extent_inf.DiskNumber, extent_inf.StartOffset, extent_inf.Length);
                }

                foreach (string mount_point in volume_info.MountPoints) {
                    WriteFormatted(StringTable.Ig(), mount_point);
                }
                //guidPartitionInfo

                WriteFormatted(StringTable.IH(), volume_info.GuidAttributes);
                WriteFormatted(StringTable.Ih(), volume_info.GuidName);
                WriteFormatted(StringTable.II(), volume_info.TypeAsString);
                WriteFormatted(StringTable.Ii(), volume_info.Label);
                WriteFormatted(StringTable.IJ(), volume_info.RequiredBySystem);
                WriteFormatted(StringTable.Ij(), volume_info.UsedSpace);

                WriteMessage(StringTable.hx());
            }

            WriteMessage(StringTable.hx());
        }


        // Second pass: disks opened through DiskCatalog. The same list is filtered again later to
        // build the dynamic disk manager.
        List<DiskSource> all_discs = DiskCatalog.OpenDisks();

        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());

        foreach (DiskSource disk in all_discs) {
            WriteMessage(StringTable.hx());
            WriteFormatted(StringTable.Ik(), disk.GetFilePath());
            WriteFormatted(StringTable.hy(), disk.Capacity);
            WriteFormatted(StringTable.IL(), disk.DiskClass);
            WriteFormatted(StringTable.Il(), disk.BiosGeometry.ToString ());
            WriteFormatted(StringTable.IA(), disk.Geometry.ToString());
            // Reads the first 34 sectors and prints them as Base64. With 512-byte sectors that is
            // 17408 bytes, which encodes to 23212 characters.
            WriteFormatted(StringTable.IM(), Convert.ToBase64String(disk.GetNthStartSectors(34)));

            
            // Partition details are printed only for partitioned disks. Any other disk gets a
            // single message, and the dynamic disk check below is skipped for it.
            if (disk.IsPartitioned) {
                WriteFormatted(StringTable.Im(), disk.Partitions.DiskGuid);
                WriteFormatted(StringTable.IN(), disk.Partitions.ToString());

                foreach (DiscUtils.Partitions.PartitionInfo partition in disk.Partitions.Partitions) {
                    WriteFormatted(StringTable.In(), partition.TypeAsString);
                    WriteFormatted(StringTable.IO(), partition.BiosType);
                    WriteFormatted(StringTable.Io(), partition.GuidType);
                    WriteFormatted(StringTable.IP(), partition.FirstSector);
                    WriteFormatted(StringTable.Ip(), partition.LastSector);
                    WriteFormatted(StringTable.IQ(), partition.SectorCount);

                    // The as-cast yields null for partitions that are not BiosPartitionInfo, so
                    // active, primary and index are printed only for MBR entries.
                    var MBR_partitionInfo = partition as DiscUtils.Partitions.BiosPartitionInfo;

                    if (MBR_partitionInfo != null) {
                        WriteFormatted(StringTable.Iq(), MBR_partitionInfo.IsActive);
                        WriteFormatted(StringTable.IR(), MBR_partitionInfo.IsPrimary);
                        WriteFormatted(StringTable.Ir(), MBR_partitionInfo.PrimaryIndex);
                    }

                    // This check is independent of the BIOS one. Each partition prints whichever
                    // of the two field groups its runtime type matches.
                    var GPT_partitionInfo = partition as DiscUtils.Partitions.GuidPartitionInfo;

                    if (GPT_partitionInfo != null) {
                        WriteFormatted(StringTable.IS(), GPT_partitionInfo.Identity);
                        WriteFormatted(StringTable.Is(), GPT_partitionInfo.Attributes);
                    }

                    WriteMessage(StringTable.IT());
                }
                
                // Only disks the manager recognises as dynamic get a DynamicDisk wrapper, from
                // which the disk Id and group Id are printed.
                if (DynamicDiskManager.IsDynamicDisk(disk)) {
                    var dynamic_disk = new DynamicDisk(disk);
                    WriteMessage(StringTable.It());
                    WriteFormatted(StringTable.IU(), dynamic_disk.Id);
                    WriteFormatted(StringTable.Iu(), dynamic_disk.GroupId);
                }

            } else {
                WriteMessage(StringTable.IV());
            }
        }

        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());

        // Keeps only the dynamic disks, cast to VirtualDisk. With none, the manager is given an
        // empty array.
        var dynamic_disk_manager = new DynamicDiskManager((from i in all_discs where DynamicDiskManager.IsDynamicDisk(i) select (VirtualDisk)i).ToArray());
        using (var writer = new StringWriter()) {
            // Dump writes into an in-memory StringWriter, so the whole dump is emitted as one
            // message after Flush rather than line by line.
            dynamic_disk_manager.Dump(writer, StringTable.Iv());
            writer.Flush();
            WriteMessage(writer.ToString());
        }

        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());

        // Third pass: volumes from ConfigCatalog. Each prints names, type, file system, label,
        // capacity, extents and mount points.
        List<ConfigCatalog.ConfigEntry> all_volumes = ConfigCatalog.GetVolumes();

        foreach (ConfigCatalog.ConfigEntry volume in all_volumes) {
            WriteMessage(StringTable.hx());
            WriteFormatted(StringTable.IW(), volume.GetVolumeName());
            WriteFormatted(StringTable.Iw(), volume.GetDeviceName());
            WriteFormatted(StringTable.IX(), volume.GetDriveType());
            WriteFormatted(StringTable.Ix(), volume.GetFileSystem());
            WriteFormatted(StringTable.IY(), volume.GetLabel());

            WriteFormatted(StringTable.Iy(), volume.GetCapacity());

            foreach (ConfigModels.ConfigRange range in volume.GetExtents()) {
                // Same disk number, start offset and length triple as the first pass, but read
                // from ConfigRange.
                WriteFormatted(StringTable.IZ(), range.DiskNumber, range.StartOffset, range.Length);
            }

            WriteMessage(StringTable.m());
            // The loop variable is named extent but holds each mount point string.
            foreach(string extent in volume.GetMountPoints()) {
                WriteFormatted(StringTable.Iz(), extent);
            }

            WriteMessage(StringTable.hx());
            WriteMessage(StringTable.hx());
        }

        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.iA());
        WriteMessage(StringTable.m());
        // Each supported disk format is printed with the same hY format used for the disk line in
        // the first pass.
        foreach (string type in DiskCatalog.GetSupportedDiskFormats()) {
            WriteFormatted(StringTable.hY(), type);
        }

        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.m());
        WriteMessage(StringTable.m());

        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.ia());
        WriteMessage(StringTable.m());
        // Supported disk types follow the same pattern as the formats above.
        foreach (string type in DiskCatalog.GetSupportedDiskTypes()) {
            WriteFormatted(StringTable.hY(), type);
        }

        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.m());
        WriteMessage(StringTable.m());

        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.iB());
        WriteMessage(StringTable.m());
        // BIOS types come back as uint values and are passed to the same hY format as the string
        // lists.
        foreach (uint type in DiskCatalog.GetSupportedBiosTypes()) {
            WriteFormatted(StringTable.hY(), type);
        }

        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.IK());
        WriteMessage(StringTable.m());
        WriteMessage(StringTable.m());
    }
}
