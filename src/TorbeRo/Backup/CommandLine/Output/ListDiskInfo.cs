/*
 * Models disks and their volumes for structured output: ListDiskInfo holds Disk entries, and each
 * Disk holds Volume entries. Disk has two value constructors, and the seven-argument one chains to
 * the five-argument one. BackupType and Date stay null unless the seven-argument constructor is
 * used. Both Disk constructors and the parameterless one create an empty Volumes list, and
 * ListDiskInfo creates an empty Disks list. Volume creates no collections, and its MountPoints
 * holds whatever array it was given.
 */
using TorbeRo.Backup.DiskImage.data;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using TorbeRo.Base.CommandLine;

namespace TorbeRo.Backup.CommandLine.Output
{
    [DataContract]
    [Serializable]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class ListDiskInfo : OutputObjectBase
    {
        [DataMember]
        public List<Disk> Disks { get; set; }

        public ListDiskInfo()
        {
            Disks = new List<Disk>();
        }

        [DataContract]
        [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
        public class Disk
        {
            public Disk()
            {
                Volumes = new List<Volume>();
            }

            /// <summary>
            /// Runs the five-argument constructor first, which creates Volumes and sets the
            /// hardware fields, then sets Date and BackupType. backupType comes before date here,
            /// and both are strings, so swapped arguments still compile.
            /// </summary>
            public Disk(
                uint? diskNumber,
                string driveType,
                long capacity,
                string model,
                Guid diskId,
                string backupType,
                string date
                )
                : this(diskNumber, driveType, capacity, model, diskId)
            {
                Date = date;
                BackupType = backupType;
            }

            public Disk(
                uint? diskNumber,
                string driveType,
                long capacity,
                string model,
                Guid diskId
                )
            {
                Volumes = new List<Volume>();
                DiskNumber = diskNumber;
                DriveType = driveType;
                Capacity = capacity;
                Model = model;
                DiskId = diskId;
            }
            [DataMember]
            public uint? DiskNumber { get; set; }
            [DataMember]
            public string DriveType { get; set; }
            [DataMember]
            public long Capacity { get; set; }
            [DataMember]
            public string Model { get; set; }
            [DataMember]
            public Guid DiskId { get; set; }
            [DataMember]
            public string BackupType { get; set; }
            [DataMember]
            public string Date { get; set; }
            [DataMember]
            public List<Volume> Volumes { get; set; }
        }

        [DataContract]
        [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
        public class Volume
        {
            /// <summary>
            /// Leaves MountPoints null and both longs at zero. Unlike Disk, no collection is
            /// created here.
            /// </summary>
            public Volume() { }
            /// <summary>
            /// The mountPoints array reference is stored as is, so later changes the caller makes
            /// to that array show up in this volume.
            /// </summary>
            public Volume(
                string[] mountPoints,
                bool supported, 
                bool requiredBySystem,
                string driveType,
                FileSystemType fileSystemType,
                Guid? windowsVolumeIdentity,
                long length,
                long usedSpace)
            {
                MountPoints = mountPoints;
                Supported = supported;
                RequiredBySystem = requiredBySystem;
                DriveType = driveType;
                FileSystemType = fileSystemType;
                WindowsVolumeIdentity = windowsVolumeIdentity;
                Length = length;
                UsedSpace = usedSpace;
            }
            [DataMember]
            public string[] MountPoints { get; set; }
            [DataMember]
            public bool Supported { get; set; }
            [DataMember]
            public bool RequiredBySystem { get; set; }
            [DataMember]
            public string DriveType { get; set; }
            [DataMember]
            public FileSystemType FileSystemType { get; set; }
            [DataMember]
            public Guid? WindowsVolumeIdentity { get; set; }
            [DataMember]
            public long Length { get; set; }
            [DataMember]
            public long UsedSpace { get; set; }
        }
    }
}
