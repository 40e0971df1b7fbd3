/*
 * Lists image backups for structured output. Each ImageBackup has a type, a name, a date string
 * and a disk list typed as ListIbbInfo.IbbDisk, so its disk shape matches ListIbbInfo.
 */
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
    public class BackupIbbInfo : OutputObjectBase
    {
        [DataMember]
        public List<ImageBackup> Backups = new List<ImageBackup>();

        [DataContract]
        [Serializable]
        [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
        public class ImageBackup
        {
            public ImageBackup()
            {
            }
            /// <summary>
            /// The argument order is type, name, date, which differs from the field order. The date
            /// is stored in DateUTC exactly as passed, with no conversion.
            /// </summary>
            public ImageBackup(string type, string name, string date)
            {
                Type = type;
                Name = name;
                DateUTC = date;
            }
            [DataMember]
            public string Name;
            [DataMember]
            public string DateUTC;
            [DataMember]
            public string Type;
            [DataMember]
            public List<ListIbbInfo.IbbDisk> Disks = new List<ListIbbInfo.IbbDisk>();
        }
    }
}
