/*
 * Output for a listing: account info, directory listings holding folder and file entries, and
 * per-file version lists. FileInfo derives from VersionInfo, so a file entry carries a name plus a
 * nullable date, size, compression flag and encryption flag. Because these are nullable, a missing
 * value stays null instead of turning into zero or false. The parameterless constructors of
 * DirectoryInfo, FileVersionInfo, FolderInfo and FileInfo chain to their value constructors with
 * an empty string. VersionInfo's parameterless constructor passes all nulls.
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
    public class ListInfo : OutputObjectBase
    {
        [DataMember]
        public AccountInfo Account { get; set; }
        [DataMember]
        public List<DirectoryInfo> Directories { get; set; }
        [DataMember]
        public List<FileVersionInfo> FileVersions { get; set; }
        /// <summary>
        /// Creates the account object and both lists, so callers can add entries straight away.
        /// </summary>
        public ListInfo()
        {
            Account = new AccountInfo();
            Directories = new List<DirectoryInfo>();
            FileVersions = new List<FileVersionInfo>();
        }
    }

    [DataContract]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class DirectoryInfo
    {
        [DataMember]
        public string Path { get; set; }
        [DataMember]
        public string Info { get; set; }
        [DataMember]
        public List<FolderInfo> Folders { get; set; }
        [DataMember]
        public List<FileInfo> Files { get; set; }

        public DirectoryInfo()
            : this("")
        {
        }
        /// <summary>
        /// Info is null unless passed. Folders and Files are always created, whichever constructor
        /// runs.
        /// </summary>
        public DirectoryInfo(string path, string info = null)
        {
            Path = path;
            Info = info;
            Folders = new List<FolderInfo>();
            Files = new List<FileInfo>();
        }
    }

    [DataContract]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class FileVersionInfo
    {
        [DataMember]
        public string Path { get; set; }
        [DataMember]
        public string Info { get; set; }
        [DataMember]
        public List<VersionInfo> Versions { get; set; }

        public FileVersionInfo()
            : this("")
        {
        }
        /// <summary>
        /// Versions is always created. Info is null unless passed.
        /// </summary>
        public FileVersionInfo(string path, string info = null)
        {
            Path = path;
            Info = info;
            Versions = new List<VersionInfo>();
        }
    }

    [DataContract]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class AccountInfo
    {
        [DataMember]
        public Guid ID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Connection { get; set; }
    }

    [DataContract]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class FolderInfo
    {
        [DataMember]
        public string Name { get; set; }

        public FolderInfo() : this("") {}
        public FolderInfo(string name) { Name = name; }
    }

    [DataContract]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class VersionInfo
    {
        /// <summary>
        /// All four values are null, so a version built this way reports no date, size or flags.
        /// </summary>
        public VersionInfo() : this(null, null, null, null) {}
        public VersionInfo(DateTime? date, long? size, bool? compression, bool? encryption)
        {
            Date = date;
            Size = size;
            IsCompressed = compression;
            IsEncrypted = encryption;
        }
        [DataMember]
        public DateTime? Date { get; set; }
        [DataMember]
        public long? Size { get; set; }
        [DataMember]
        public bool? IsCompressed { get; set; }
        [DataMember]
        public bool? IsEncrypted { get; set; }
    }

    [DataContract]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class FileInfo : VersionInfo
    {
        [DataMember]
        public string Name { get; set; }

        public FileInfo() : this("") { }

        /// <summary>
        /// The chain FileInfo(name) → FileInfo(null, null, name, null, null) → VersionInfo(null,
        /// null, null, null) sets only Name. In the five-argument form, name sits between size and
        /// compression, an order that differs from the base constructor.
        /// </summary>
        public FileInfo(string name) : this(null, null, name, null, null) { }
        public FileInfo(DateTime? date, long? size, string name, bool? compression, bool? encryption)
            : base(date, size, compression, encryption)
        {
            Name = name;
        }
    }
}
