/*
 * Dumps NTFS file-system structure into a UTF-8 text log, either from an existing virtual disk
 * image or from one volume of a live disk read through a snapshot. ParseArguments registers the
 * options and then branches. A target path goes straight to DumpImageFile. Otherwise it finds the
 * disk and volume by GUID, leaves only that volume enabled, takes a snapshot, and either times raw
 * reads or runs DumpRemapped. Both dump paths put a SnapshotStream over the source, take a
 * snapshot first and revert at the end, so writes made through the stream are dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TorbeRo.Backup.DiskImage.data;
using App.Resources;
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Streams;

internal class DiskDumpCommand : CommandBase
{
    /// <summary>
    /// Builds the hidden command word (SetVisible(false)) and stores it in CommandWord before
    /// returning it.
    /// </summary>
    public CommandOption CreateCommandWord()
    {
        var option = new CommandOption(Localization.StringTable.Jc(), Localization.StringTable.JD());
        option.SetVisible(false);
        CommandWord = option;
        return CommandWord;
    }

    /// <summary>
    /// Returning false tells the base class this command does not use the master password option.
    /// </summary>
    protected override bool UsesMasterPasswordOption()
    {
        return false;
    }


    public void ParseArguments(string[] args)
    {
        base.GetOutputWriter().SetDescription(Localization.StringTable.Jf());
        var optionSource = new CommandOption(Localization.StringTable.CachedString397(), Localization.StringTable.JG());
        optionSource.GetAliases().Add(Localization.StringTable.CachedString580());
        base.GetOutputWriter().Add(optionSource);

        var optionTarget = new CommandOption(Localization.StringTable.Jg(), Localization.StringTable.JH());
        base.GetOutputWriter().Add(optionTarget);

        var osName = new CommandOption(Localization.StringTable.CachedString533(), Localization.StringTable.Jh());
        base.GetOutputWriter().Add(osName);

        var diskVolume = new CommandOption(Localization.StringTable.JI(), Localization.StringTable.Ji());
        base.GetOutputWriter().Add(diskVolume);

        var noRemap = new CommandOption(Localization.StringTable.JJ(), Localization.StringTable.Jj());
        base.GetOutputWriter().Add(noRemap);

        // A failed parse flushes pending output and stops; a true result from HandleArguments also
        // ends the command here.
        if (!base.ParseArguments(args))
        {
            CommandBase.FlushOutput();
            return;
        }

        if (base.HandleArguments(args))
        {
            return;
        }

        // The target option wins over all others: when it is set, the GUID and source options are
        // never checked.
        if (optionTarget.IsSpecified())
        {
            DumpImageFile(optionTarget.GetValue());
            return;
        }

        // The live path needs both GUIDs, plus either a source value or the noRemap flag; anything
        // less prints the help text.
        if (!osName.IsSpecified()
            || !diskVolume.IsSpecified()
            || (!optionSource.IsSpecified() && !noRemap.IsSpecified()))
        {
            Console.Write(base.GetOutputWriter().GetHelpText());
            return;
        }
        // AddDefaultOptions must succeed before any disk layout is read; on failure a message is
        // written and nothing else runs.
        var recovery = new RecoveryCommand();
        if (!recovery.AddDefaultOptions())
        {
            WriteMessage(Localization.StringTable.hX());
            return;
        }

        var disks = DiskCatalog.ReadDiskLayouts();
        // The first disk whose GetDiskId equals the osName GUID is used; the volume lookup below
        // likewise takes the first Identity match.
        var disk = disks.FirstOrDefault(h => h.GetDiskId() == osName.GetGuidValue());
        if (disk == null)
        {
            WriteFormatted(Localization.StringTable.JK(), osName.GetGuidValue());
            return;
        }

        var volume = disk.GetVolumes().FirstOrDefault(h => h.Identity == diskVolume.GetGuidValue());
        if (volume == null)
        {
            WriteFormatted(Localization.StringTable.Jk(), diskVolume.GetGuidValue());
            return;
        }

        // Every volume on the disk is switched off first and only the chosen one is switched back
        // on with fresh VolumeInfoBackupOptions, so it is the single enabled volume when the
        // snapshot is taken.
        disk.SetEnabled(true);
        foreach (var v in disk.GetVolumes())
        {
            v.Enabled = false;
        }
        volume.Enabled = true;
        volume.BackupOptions = new VolumeInfoBackupOptions();

        // The log path is the source value plus a suffix from the string table; an existing file
        // is overwritten because append is false.
        using (var sw = new StreamWriter(optionSource.GetValue() + Localization.StringTable.JL(), false, Encoding.UTF8))
        {
            try
            {
                WriteMessage(Localization.StringTable.Jl());
                sw.WriteLine(Localization.StringTable.Jl());

                var taskId = new Guid(Localization.StringTable.JM());
                // The inner finally makes sure ReleaseSnapshot runs and is logged whether the dump
                // or benchmark finishes or throws.
                disk.TakeSnapshot(true, false, taskId, false);

                try
                {
                    WriteMessage(Localization.StringTable.Jm());
                    sw.WriteLine(Localization.StringTable.Jm());
                    var stream = disk.OpenVolume(volume);

                    if (noRemap.IsSpecified())
                    {
                        RunReadBenchmarks(stream);
                    }
                    else
                    {
                        DumpRemapped(optionSource, stream, sw);
                    }
                    sw.WriteLine(Localization.StringTable.JN());
                    WriteMessage(Localization.StringTable.JN());
                }
                finally
                {
                    sw.WriteLine(Localization.StringTable.Jn());
                    WriteMessage(Localization.StringTable.Jn());
                    disk.ReleaseSnapshot();
                }
            }
            catch (Exception e)
            {
                // Walks the InnerException chain and writes each level's type, message and stack
                // trace to the log only, not the console. Exceptions from ReleaseSnapshot land
                // here too.
                var message = new StringBuilder();
                Exception cur = e;
                while (cur != null)
                {
                    message.AppendLine(cur.GetType().ToString());
                    message.AppendLine(cur.Message);
                    message.AppendLine(cur.StackTrace);
                    cur = cur.InnerException;
                }
                sw.WriteLine(Localization.StringTable.JO());
                sw.WriteLine(Localization.StringTable.JO());
                sw.WriteLine(Localization.StringTable.JO());
                sw.WriteLine(Localization.StringTable.JO());
                sw.WriteLine(Localization.StringTable.JO());
                sw.Write(message.ToString());
                return;

            }

        }
    }

    private void DumpImageFile(String filename)
    {
        // The image is opened read-only. Ownership.None on the wrappers leaves vd.Content to be
        // disposed along with vd.
        using (var vd = VirtualDisk.OpenDisk(filename, FileAccess.Read))

        using (var snapshots = new SnapshotStream(vd.Content, Ownership.None))
        using (var sw = new StreamWriter(filename + Localization.StringTable.JL(), false, Encoding.UTF8))
        {
            snapshots.Snapshot();

            // A BlockCacheStream is layered over the snapshot so the NTFS reader's repeated small
            // reads are cached.
            var stream = SparseStream.FromStream(snapshots, Ownership.None);
            stream = new BlockCacheStream(stream, Ownership.None);

            WriteMessage(Localization.StringTable.Jo());
            var fs = new NtfsFileSystem(stream);
            WriteMessage(Localization.StringTable.JP());
            // Only the number of extents is reported.
            var ntfsFileExtents = ExtentReader.GetFileExtents(fs);
            WriteFormatted(Localization.StringTable.hY(), ntfsFileExtents.Count);

            // Clearing the three hide flags makes Dump include hidden files, system files and
            // metafiles.
            fs.NtfsOptions.HideHiddenFiles = false;
            fs.NtfsOptions.HideSystemFiles = false;
            fs.NtfsOptions.HideMetafiles = false;

            fs.Dump(sw, Localization.StringTable.Jp());
            WriteMessage(Localization.StringTable.JQ());
            snapshots.RevertToSnapshot();
        }
    }

    private void DumpRemapped(CommandOption optionSource, SparseStream stream, StreamWriter sw)
    {
        // The source value and the live volume stream are combined in ImageStreamWrapper, which is
        // then snapshotted like the image path.
        using (var imageStream = new ImageStreamWrapper(optionSource.GetValue(), stream))
        using (var snapshots = new SnapshotStream(imageStream, Ownership.None))
        {
            snapshots.Snapshot();

            var origStream = SparseStream.FromStream(snapshots, Ownership.None);
            origStream = new BlockCacheStream(origStream, Ownership.None);

            // Grab the raw NTFS geometry
            var wrapper = new byte[0x1000];
            // The first 4096 bytes hold the boot sector, parsed at offset 0 to get the cluster
            // size and MFT locations.
            JsonReader.ReadFully(origStream, wrapper, 0, wrapper.Length);
            var orig_bpb = NtfsBootSector.FromBytes(wrapper, 0);

            sw.WriteLine(Localization.StringTable.Jq());

            if (NtfsFileSystem.Detect(origStream))
            {
                sw.WriteLine(Localization.StringTable.JR());
                // Byte offsets are cluster number times bytes per cluster. For example, MftCluster
                // 786432 with 4096-byte clusters gives 3,221,225,472.
                long origMft = orig_bpb.MftCluster * orig_bpb.BytesPerCluster;
                long origMftMirr = orig_bpb.MftMirrorCluster * orig_bpb.BytesPerCluster;
                // The buffer covers the first 24 MFT records; with 1024-byte records that is
                // 24,576 bytes.
                var mft = orig_bpb.MftRecordSize * 24;
                var buffer = new byte[mft];

                // Read both MFT locations
                origStream.Position = origMft;
                JsonReader.ReadFully(origStream, buffer, 0, mft);
                origStream.Position = origMftMirr;
                // Both reads share one buffer, so the mirror read overwrites the main MFT bytes.
                JsonReader.ReadFully(origStream, buffer, 0, mft);
            }

            WriteMessage(Localization.StringTable.Jo());
            sw.WriteLine(Localization.StringTable.Jo());
            var fs = new NtfsFileSystem(origStream);
            WriteMessage(Localization.StringTable.JP());

            var ntfsFileExtents = ExtentReader.GetFileExtents(fs);

            WriteFormatted(Localization.StringTable.Jr(), ntfsFileExtents.Count);
            fs.NtfsOptions.HideHiddenFiles = false;
            fs.NtfsOptions.HideSystemFiles = false;
            fs.NtfsOptions.HideMetafiles = false;

            sw.WriteLine(Localization.StringTable.JQ());
            // Flushing here puts the earlier log lines on disk before the possibly long Dump call.
            sw.Flush();
            WriteMessage(Localization.StringTable.JQ());
            fs.Dump(sw, Localization.StringTable.m());
            sw.WriteLine(Localization.StringTable.JN());
            snapshots.RevertToSnapshot();

        }
    }

    /// <summary>
    /// Each pass rewinds to position 0. Sizes are repeated in reverse order (512K, 1M, 10M, 64K,
    /// 10M, 1M, 512K) so the same sizes run both earlier and later in the sequence.
    /// </summary>
    private void RunReadBenchmarks(SparseStream stream)
    {
        ReadWith512KBuffer(stream);
        ReadWith1MBuffer(stream);

        ReadWith10MBuffer(stream);
        ReadWith64KBuffer(stream);
        ReadWith10MBuffer(stream);
        ReadWith1MBuffer(stream);
        ReadWith512KBuffer(stream);
    }

    private void ReadWith10MBuffer(SparseStream stream)
    {
        const int bufferSize = 1024 * 1024 * 10;
        MeasureRead(stream, bufferSize);
    }

    private void ReadWith64KBuffer(SparseStream stream)
    {
        const int bufferSize = 65536;
        MeasureRead(stream, bufferSize);
    }

    private void ReadWith1MBuffer(SparseStream stream)
    {
        const int bufferSize = 1024 * 1024;
        MeasureRead(stream, bufferSize);
    }

    private void ReadWith512KBuffer(SparseStream stream)
    {
        const int bufferSize = 1024 * 512;
        MeasureRead(stream, bufferSize);
    }

    private void MeasureRead(SparseStream stream, int bufferSize)
    {
        stream.Position = 0;
        // The read count targets 1 GiB with integer division. A 64 KiB buffer gives 16,384 reads;
        // 10 MiB gives 1,073,741,824 / 10,485,760 = 102 reads.
        var readCount = 1024 * 1048576 / bufferSize;
        WriteFormatted(Localization.StringTable.JS(), bufferSize, readCount);
        var start = Environment.TickCount;
        var bufferA = new byte[bufferSize];
        var bufferB = new byte[bufferSize];
        var totalRead = 0L;
        for (int i = 0; i < readCount; i++)
        {
            // Alternates between two buffers by the parity of i. A zero-byte read means end of
            // stream and stops the loop early, and totalRead holds only the bytes actually
            // returned.
            var readInt = stream.Read(i % 2 == 0 ? bufferA : bufferB, 0, bufferSize);
            totalRead += readInt;
            if (readInt == 0)
                break;
        }
        var end = Environment.TickCount;

        // Reports elapsed milliseconds from Environment.TickCount, the same span as a TimeSpan,
        // reads per millisecond, and MiB/s. The MiB/s figure always assumes a full 1 GiB was read.
        // For example, 2000 ms gives 1024³ bytes / 2 s / 1024 / 1024 = 512.
        WriteFormatted(Localization.StringTable.Js(), end - start,
            TimeSpan.FromMilliseconds(end - start),
             ((double)readCount) / (end - start),
             1024.0 * 1024.0 * 1024.0 / TimeSpan.FromMilliseconds(end - start).TotalSeconds / 1024.0 / 1024.0,
            FilterFormatter.Format(totalRead)
            );


    }


}
