/*
 * Takes a raw disk image, given as a file or as Base64 text, and prints a diagnostic dump of what
 * can be read from it. ParseArguments registers the file, data and size options and lets
 * CommandBase parse them. It then copies the bytes into a sparse in-memory stream whose length is
 * the given disk size. That one stream is read several ways in turn: as a BIOS partition table, as
 * a GUID table when the BIOS table holds a single protective entry, as an MbrPartitionTable, as a
 * DiscUtils raw Disk with its partitions and dynamic-disk data, through a VolumeManager, and last
 * through DiskImageReader.ReadDisk. All output goes through the base class's WriteFormatted and
 * WriteMessage, using format strings from StringTable.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using DiscUtils;
using DiscUtils.Raw;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using DiscUtils.LogicalDiskManager;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using App.Resources;

/// <summary>
/// Command built on CommandBase. CreateCommandWord supplies its command word, and all of its work
/// happens in ParseArguments.
/// </summary>
internal class DiskImageRestorer : CommandBase
{
/// <summary>
/// Builds the option that names this command, hides it with SetVisible(false), and stores it in the
/// inherited CommandWord. It returns the value read back from that property, so the caller and the
/// base class hold the same instance.
/// </summary>
public CommandOption CreateCommandWord()
{
           DiskImageRestorer restorer = this;

           CommandOption option    = new CommandOption( StringTable.ib() 
       , StringTable.iC());
        option.SetVisible(false);
        restorer.CommandWord   = option;

        return CommandWord;
}

/// <summary>
/// Reports to the base class that this command does not use the master password option.
/// </summary>
protected override bool UsesMasterPasswordOption()
{
      return false;
}

/// <summary>
/// Registers the options, parses args, checks that a size and a source were given, then loads the
/// image and writes the dump. Missing options end in help text without throwing. A malformed size,
/// malformed Base64 or an unreadable file surfaces as the exception from long.Parse,
/// Convert.FromBase64String or File.ReadAllBytes.
/// </summary>
public void ParseArguments( string[] args )
{
       base.GetOutputWriter().SetDescription( StringTable.ic() );

        // Option for the image file path, registered together with one alias.
        CommandOption fileOption = new CommandOption(StringTable.CachedString397()
      , StringTable.iD());

       fileOption.GetAliases().Add( StringTable.CachedString580());
       base.GetOutputWriter().Add(fileOption);

        // Option carrying the image inline as Base64 text. Given alone, its value is decoded.
        // Given together with the file option, it only switches the file's contents to Base64
        // decoding.
        CommandOption dataOption = new CommandOption(StringTable.id()
     , StringTable.iE());
       base.GetOutputWriter().Add(dataOption);

        // Option for the disk size in bytes. It becomes the length of the sparse stream and the
        // capacity from which every Geometry below is built.
        CommandOption sizeOption = new CommandOption(StringTable.Bv()
       , StringTable.ie());
       sizeOption.GetAliases().Add( StringTable.iF());
       base.GetOutputWriter().Add(sizeOption);

        // When base parsing fails, pending output is flushed and the command stops.
        if (!base.ParseArguments( args ))
		{
           CommandBase.FlushOutput();

        return;
		}  

            // HandleArguments gets the first chance at the arguments; a true result ends the
            // command here.
            if (HandleArguments(args))
           {
            return;
            }  

            // Precedence groups this as (neither source given) || (no size given), so help is
            // printed unless a size and at least one of the file or data options are present.
            if (!fileOption.IsSpecified() && !dataOption.IsSpecified()
            || !sizeOption.IsSpecified()) 
            {
                    WriteOutput(base.GetOutputWriter().GetHelpText());
                    return;
            }

            // long.Parse throws on text that is not a whole number or lies outside the long range,
            // for example "4GB".
            long diskSize = long.Parse( sizeOption.GetValue() );
                byte[] data = null;
                if (fileOption.IsSpecified())
                    {
                    data = File.ReadAllBytes(fileOption.GetValue());
                    // With both options given, the file is read as ASCII Base64 text and decoded;
                    // a file containing "AAEC" yields the bytes 00 01 02. The data option's own
                    // value is not read in this case.
                    if (dataOption.IsSpecified())
                        {
                        data = Convert.FromBase64String(Encoding.ASCII.GetString(data));
                        }
                    }
                else if (dataOption.IsSpecified())
                    {
                    data = Convert.FromBase64String(dataOption.GetValue());
                    }

                if (data == null)
                    {
                    base.WriteMessage( StringTable.@if() );
                    return;
                    }

            // The bytes go into a sparse stream, so the supplied image can be much shorter than
            // diskSize while the parsers still see a stream of the full length.
            using (Stream input = new MemoryStream(data))
                {
                SparseMemoryStream newStream = new SparseMemoryStream();
                newStream.Position  = 0;
                SparseMemoryStream stream = newStream;
                try
                    {
                    byte[] buffer = new byte[input.Length];
                    // A single Read fills the whole buffer, because a MemoryStream returns every
                    // remaining byte up to the count requested.
                    input.Read(buffer, 0, buffer.Length);
                    // SetLength comes before Write, so the stream reports diskSize as its length
                    // even when the data is shorter. The image lands at offset 0 because Position
                    // was set to 0 above.
                    stream.SetLength(diskSize);
                    stream.Write(buffer, 0, buffer.Length);
                    // This geometry drives every byte figure printed below. Like the one the
                    // tables are parsed with, it is derived from diskSize.
                    Geometry geometry = Geometry.FromCapacity(diskSize);

                    // IsValid is only printed. The BiosPartitionTable below is constructed whether
                    // or not the check passed.
                    base.WriteFormatted(StringTable.iG(),
                    BiosPartitionTable.IsValid(stream) );
                    BiosPartitionTable biosTable = new BiosPartitionTable(stream, Geometry.FromCapacity(diskSize));
                    base.WriteFormatted(StringTable.ig(), (object)biosTable.Count );

                    // Each BIOS entry prints its type and sector range, then the same values in
                    // bytes. With 512-byte sectors, FirstSector 2048 prints as 1048576. The GUID
                    // and MBR loops below repeat this layout.
                    for (int i = 0;i < biosTable.Count; i ++)
                    {
                    base.WriteFormatted(StringTable.iH(), (object)i,
                        (object)biosTable[i].BiosType);
                    base.WriteFormatted(StringTable.ih(), (object)i,
                        (object)biosTable[i].FirstSector);

                    base.WriteFormatted(StringTable.iI(), (object)i,
                        (object)biosTable[i].LastSector);

                    base.WriteFormatted(StringTable.ii(), (object)i,
                        (object)biosTable[i].SectorCount);

                    base.WriteFormatted(StringTable.iJ(), (object)i,
                        (object)(biosTable[i].SectorCount * geometry.BytesPerSector));

                    base.WriteFormatted(StringTable.ij(), (object)i,
                        (object)(biosTable[i].FirstSector * geometry.BytesPerSector));

                    base.WriteFormatted(StringTable.iK(), (object)i,
                        (object)(biosTable[i].LastSector * geometry.BytesPerSector));

                    // The capacity line sits inside the loop, so it is written once per entry
                    // rather than once per table.
                    base.WriteFormatted(StringTable.hy(), (object)geometry.Capacity);

                    // The remaining-bytes value is measured against the geometry's capacity.
                    // LastSector is inclusive, so a partition ending at the geometry's last sector
                    // leaves 512 bytes, which is its own last sector.
                    base.WriteFormatted(StringTable.ik(), (object)i,
                        (object)(geometry.Capacity -
                        biosTable[i].LastSector * geometry.BytesPerSector));
                    base.WriteMessage( StringTable.m() );
                    }
                    // The GUID table is read only when the BIOS table holds exactly one entry and
                    // that entry is the GPT protective type. With two or more entries, or any
                    // other type, this branch is skipped.
                    if (biosTable.Count == 1 && biosTable[0].BiosType == BiosPartitionTypes.GptProtective)
                        {
                        base.WriteMessage(StringTable.iL());
                        GuidPartitionTable guidTable = new GuidPartitionTable(stream, Geometry.FromCapacity(diskSize));
                        base.WriteFormatted(StringTable.il(), (object)guidTable.Count);

                        // Entries are cast to GuidPartitionInfo to reach Identity and Name. The
                        // byte-offset lines reuse the ij and iK formats from the BIOS loop.
                        for (int j = 0;j < guidTable.Count; j ++)
                        {
                        base.WriteFormatted(StringTable.iM(), (object)j,
                            (object)((GuidPartitionInfo)guidTable[j]).Identity);

                        base.WriteFormatted(StringTable.im(), (object)j,
                            (object)((GuidPartitionInfo)guidTable[j]).Name);

                        base.WriteFormatted( StringTable.iN(), (object)j,
                            (object)guidTable[j].BiosType);

                        base.WriteFormatted(StringTable.@in(), (object)j,
                            (object)guidTable[j].TypeAsString);

                        base.WriteFormatted(StringTable.iO(), (object)j,
                            (object)guidTable[j].FirstSector);

                        base.WriteFormatted(StringTable.io(), (object)j,
                            (object)guidTable[j].LastSector);

                        base.WriteFormatted(StringTable.iP(), (object)j,
                            (object)guidTable[j].SectorCount);

                        base.WriteFormatted(StringTable.ip(), (object)j,
                            (object)(guidTable[j].SectorCount * geometry.BytesPerSector));

                        base.WriteFormatted(StringTable.ij(), (object)j,
                            (object)(guidTable[j].FirstSector * geometry.BytesPerSector));

                        base.WriteFormatted(StringTable.iK(), (object)j,
                            (object)(guidTable[j].LastSector * geometry.BytesPerSector));

                        base.WriteFormatted(StringTable.hy(), (object)geometry.Capacity);

                        base.WriteFormatted(StringTable.iQ(), (object)j,
                            (object)(geometry.Capacity -
                            guidTable[j].LastSector * geometry.BytesPerSector));
                        base.WriteMessage( StringTable.m() );
                        }
                        }

                    // HasBootSignature is evaluated twice: once for the printed value, and once to
                    // decide whether the MbrPartitionTable is parsed.
                    base.WriteFormatted(StringTable.iq(),
                        (object)MbrPartitionTable.HasBootSignature(stream));
                    if (MbrPartitionTable.HasBootSignature(stream))
                        {
                        MbrPartitionTable mbrTable = new MbrPartitionTable(stream, Geometry.FromCapacity(diskSize));

                        base.WriteFormatted(StringTable.ig(), (object)mbrTable.Count);

                        // Same per-entry layout as the BIOS loop, with MBR-specific formats for
                        // the type, sector and size lines.
                        for (int k = 0;
                        k < mbrTable.Count; k ++)
                        {
                        base.WriteFormatted(StringTable.iR(), (object)k, (object)mbrTable[k].BiosType);

                        base.WriteFormatted(StringTable.ir(), (object)k, (object)mbrTable[k].FirstSector);

                        base.WriteFormatted(StringTable.iS(), (object)k, (object)mbrTable[k].LastSector);

                        base.WriteFormatted(StringTable.@is(), (object)k, (object)mbrTable[k].SectorCount);

                        base.WriteFormatted(StringTable.iT(), (object)k, (object)(mbrTable[k].SectorCount * geometry.BytesPerSector));

                        base.WriteFormatted(StringTable.ij(), (object)k, (object)(mbrTable[k].FirstSector * geometry.BytesPerSector));
                        base.WriteFormatted(StringTable.iK(), (object)k, (object)(mbrTable[k].LastSector * geometry.BytesPerSector));

                        base.WriteFormatted(StringTable.hy(), (object)geometry.Capacity);

                        base.WriteFormatted(StringTable.it(), (object)k, (object)(geometry.Capacity -
                            mbrTable[k].LastSector * geometry.BytesPerSector));
                        base.WriteMessage( StringTable.m() );
                        }
                        }

                    // This geometry is separate from the ones used to parse the tables above and
                    // for byte figures.
                    Geometry cleanGeometry = Geometry.FromCapacity(diskSize, DiskImageReader.SectorSize);

                    // Ownership.None leaves the stream owned by this method, which disposes it in
                    // the finally block.
                    Disk disk = new Disk(stream,
                            Ownership.None,
                            cleanGeometry);

                    base.WriteFormatted(StringTable.iU(),
                        (object)disk.IsPartitioned);

                    // Partition details, and the dynamic-disk block inside this branch, are
                    // skipped for an unpartitioned disk.
                    if (disk.IsPartitioned)
                    {
                        base.WriteMessage(StringTable.iu());

                        base.WriteFormatted(StringTable.Im(),
                            (object)disk.Partitions.DiskGuid);

                        base.WriteFormatted(StringTable.IN(),
                            (object)disk.Partitions.ToString());

                        foreach (PartitionInfo partition in disk.Partitions.Partitions)
                        {
                            base.WriteFormatted(StringTable.In(),
                                (object)partition.TypeAsString);
                            base.WriteFormatted(StringTable.IO(),
                                (object)partition.BiosType);

                            base.WriteFormatted(StringTable.Io(),
                                (object)partition.GuidType);

                            base.WriteFormatted( StringTable.IP(),
                              (object)partition.FirstSector);

                            base.WriteFormatted(StringTable.Ip(),
                                (object)partition.LastSector);

                            base.WriteFormatted(StringTable.IQ(),
                             (object)partition.SectorCount);

                            // A partition matches at most one of these two type checks. Entries of
                            // any other PartitionInfo subtype print only the common fields above.
                            if (partition is BiosPartitionInfo)
                            {
                                var biosInfo = ((BiosPartitionInfo)partition);

                                base.WriteFormatted(StringTable.Iq(),
                                    (object)biosInfo.IsActive);

                                base.WriteFormatted(StringTable.IR(),
                                    (object)biosInfo.IsPrimary);

                                base.WriteFormatted(StringTable.Ir(),
                                    (object)biosInfo.PrimaryIndex);
                            }

                            if (partition is GuidPartitionInfo)
                            {
                                var guidInfo = ((GuidPartitionInfo)partition);

                                base.WriteFormatted(StringTable.IS(),
                                    (object)guidInfo.Identity);

                                base.WriteFormatted(StringTable.Is(),
                                    (object)guidInfo.Attributes);
                            }

                            base.WriteMessage(StringTable.IT());
                        }

                        // Id and GroupId come from a DynamicDisk wrapper built over the same Disk
                        // instance.
                        if (DynamicDiskManager.IsDynamicDisk(disk))
                            {
                            DynamicDisk dynamicDisk = new DynamicDisk(disk);

                            base.WriteMessage(StringTable.It());

                            base.WriteFormatted(StringTable.IU(),
                                (object)dynamicDisk.Id);

                            base.WriteFormatted(StringTable.Iu(),
                               (object)dynamicDisk.GroupId);
                            }
                    }

                    // iV is written before and after the physical volume listing, bracketing it.
                    base.WriteMessage(StringTable.iV());
                    base.WriteMessage( StringTable.m() );

                    DiscUtils.VolumeManager volumeManager = new DiscUtils.VolumeManager(disk);

                    int index = 0;
                    // index is a manual counter because the volumes are enumerated with foreach;
                    // it numbers each block of lines from 0.
                    foreach (PhysicalVolumeInfo volume in volumeManager.GetPhysicalVolumes())
                    {
                        base.WriteFormatted(StringTable.iv(),
                            (object)index,
                        (object)volume.Identity);

                        // The as cast and ?. produce null for a volume whose partition is not a
                        // GUID partition or that has no partition. That null is then passed as the
                        // format argument.
                        base.WriteFormatted(StringTable.iW(),
                            (object)index,
                        (object)(volume.Partition as GuidPartitionInfo)?.Name);

                        base.WriteFormatted(StringTable.iw(), (object)index,
                            (object)volume.PartitionIdentity);

                        // For a volume with no partition, ?. passes null rather than throwing.
                        base.WriteFormatted(StringTable.iX(),
                            (object)index,
                            (object)volume.Partition?.TypeAsString);

                        base.WriteFormatted(StringTable.ix(), (object)index,
                            (object)VolumeIdentityHelper.GetVolumeIdentity(volume));
                        base.WriteMessage( StringTable.m() );
                        index ++;
                    }

                    base.WriteMessage(StringTable.iV());

                    // ReadDisk builds its own summary of the same Disk, after the VolumeManager
                    // pass has read the shared stream.
                    DiskImageInfo imageInfo = DiskImageReader.ReadDisk(disk);
                    base.WriteMessage( StringTable.m() );

                    base.WriteFormatted(StringTable.iY(),
                        (object)imageInfo.GetPartitionTableType());

                    // index is reset, so these volume blocks are numbered from 0 again,
                    // independent of the physical volume count.
                    index = 0;
                    foreach (TorbeRo.Backup.DiskImage.data.VolumeInfo imageVolume in imageInfo.GetVolumes())
                        {
                        base.WriteFormatted(StringTable.iy(),
                        (object)index, (object)imageVolume.BiosIsActive);
                    base.WriteFormatted(StringTable.iZ(),
                        (object)index, (object)imageVolume.BiosType);

                    base.WriteFormatted(StringTable.iz(),
                        (object)index, (object)imageVolume.TypeAsString);

                    base.WriteFormatted(StringTable.JA(),
                        (object)index, (object)imageVolume.Label);
                    base.WriteFormatted(StringTable.Ja(),
                        (object)index, (object)imageVolume.FileSystemType);
                    base.WriteFormatted(StringTable.JB(),
                        (object)index, (object)imageVolume.MBRPartitionIndex);
                        // Each extent of a volume prints on one line with its disk number, start
                        // offset and length.
                        foreach (TorbeRo.Backup.DiskImage.data.Extent extent in imageVolume.Extent)
                        {
                        base.WriteFormatted(StringTable.IG(),
                        (object)extent.DiskNumber,
                        (object)extent.StartOffset,
                        (object)extent.Length);
                        }
                        base.WriteMessage( StringTable.m() );
                        index ++;
                        }
                    base.WriteMessage(StringTable.Jb());
                    // IsDynamicDisk is called again here, outside the IsPartitioned branch, so its
                    // result is printed for every disk.
                    bool isDynamic = DynamicDiskManager.IsDynamicDisk(disk);

                    base.WriteFormatted(StringTable.JC(),
                        (object)isDynamic);
                    }
                finally
                    {
                    // The sparse stream is disposed even when one of the parsers throws. The
                    // MemoryStream is disposed separately by the enclosing using.
                    if (stream != null)
                        {
                        stream.Dispose();
                        }
                    }
                }
        }
}
