/*
 * Holds the same disk-and-volume shape as ListDiskInfo, with shorter names (Disk, Type, Id) and no
 * backup type or date. BackupIbbInfo.ImageBackup reuses IbbDisk for its disks. Unlike
 * ListDiskInfo, this class does not derive from OutputObjectBase.
 */
using TorbeRo.Backup.DiskImage.data;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace TorbeRo.Backup.CommandLine.Output
{
    [DataContract]
    [Serializable]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class ListIbbInfo
    {
        [DataMember]
        public List<IbbDisk> Disks { get; set; }

        public ListIbbInfo()
        {
            Disks = new List<IbbDisk>();
        }

        [DataContract]
        [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
        public class IbbDisk
        {
            public IbbDisk()
            {
                Volumes = new List<Volume>();
            }

            /// <summary>
            /// Maps diskNumber to Disk, driveType to Type and diskId to Id. Volumes starts empty,
            /// as it does in the parameterless constructor.
            /// </summary>
            public IbbDisk(
                uint? diskNumber,
                string driveType,
                long capacity,
                string model,
                Guid diskId
                )
            {
                Volumes = new List<Volume>();
                Disk = diskNumber;
                Type = driveType;
                Capacity = capacity;
                Model = model;
                Id = diskId;
            }
            [DataMember]
            public uint? Disk { get; set; }
            [DataMember]
            public string Type { get; set; }
            [DataMember]
            public long Capacity { get; set; }
            [DataMember]
            public string Model { get; set; }
            [DataMember]
            public Guid Id { get; set; }
            [DataMember]
            public List<Volume> Volumes { get; set; }
        }

        /// <summary>
        /// A separate type from ListDiskInfo.Volume, even though the members are the same. Values
        /// move between the two only member by member.
        /// </summary>
        [DataContract]
        [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
        public class Volume
        {
            public Volume() { }
            /// <summary>
            /// Stores the mountPoints array reference itself, so the caller and this volume share
            /// that array.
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
