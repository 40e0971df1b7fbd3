/*
 * Data contracts for restore output: RestoreInfo groups the account, the restore Properties, the
 * requested files and folders, the items not found, and a DownloadResult with sizes, counts and a
 * list of NotRestoredElement entries, each a file with exception text. Each container is created
 * up front, so callers can fill lists and set values without null checks.
 */
#region

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

#endregion

namespace TorbeRo.Backup.CommandLine.Output
{
    [Obfuscation]
    [Serializable]
    [DataContract]
    public class RestoreInfo : Base.CommandLine.OutputObjectBase
    {
        [DataMember]
        public AccountInfo Account { get; set; }

        [DataMember]
        public Properties Properties { get; set; }

        [DataMember]
        public RestoreList RestoreList { get; set; }

        [DataMember]
        public NotFoundList NotFoundList { get; set; }

        [DataMember]
        public DownloadResult DownloadResult { get; set; }

        /// <summary>
        /// All five parts are created here, so a new RestoreInfo serializes each section even when
        /// nothing was filled in.
        /// </summary>
        public RestoreInfo()
        {
            Account = new AccountInfo();
            Properties = new Properties();
            RestoreList = new RestoreList();
            NotFoundList = new NotFoundList();
            DownloadResult = new DownloadResult();
        }
    }

    [Obfuscation]
    [DataContract]
    public class Properties 
    {
        [DataMember] public bool SkipExistingFiles { get; set; }
        [DataMember] public bool RestoreOnlyNewFiles { get; set; }
        [DataMember] public string DecryptionPassword { get; set; }
        [DataMember] public bool RestoreNTFSPermission { get; set; }
        [DataMember] public bool RestoreToOriginalLocation { get; set; }
        [DataMember] public string Destination { get; set; }
        /// <summary>
        /// Left unset, this holds the default DateTime value, DateTime.MinValue.
        /// </summary>
        [DataMember] public DateTime RestoreToPointInTime { get; set; }

        public Properties()
        {
            
        }
    }

    [Obfuscation]
    [DataContract]
    public class RestoreList
    {
        /// <summary>
        /// Files and Folders are separate lists, each created with the object.
        /// </summary>
        [DataMember]
        public List<string> Files = new List<string>();

        [DataMember]
        public List<string> Folders = new List<string>();

        public RestoreList()
        {
        }
    }


[DataContract]
    [Obfuscation]
    public class NotFoundList
    {
        [DataMember]
        public List<string> Items = new List<string>();
        public NotFoundList()
        {
        }
    }

    /// <summary>
    /// Pairs a file with the exception text recorded for it; DownloadResult keeps these in
    /// NotRestored.
    /// </summary>
    [DataContract]
    [Obfuscation]
    public class NotRestoredElement
    {
        [DataMember]
        public string File { get; set; }
        [DataMember]
        public string Exception { get; set;}

        public NotRestoredElement()
        {
        }

        public NotRestoredElement(string file, string exception)
        {
            File = file;
            Exception = exception;
        }
    }

    [Obfuscation]
    [DataContract]
    public class DownloadResult
    {
        [DataMember]
        public long DataSize { get; set; }

        [DataMember]
        public long Speed { get; set; }

        [DataMember]
        public int RestoredFileCount { get; set; }

        [DataMember]
        public int ExistingFilesSkipCount { get; set; }

        [DataMember]
        public int FailedFileCount { get; set; }

        /// <summary>
        /// Created with the object, so entries can be added directly; the count fields above are
        /// set separately, and nothing here ties FailedFileCount to this list's length.
        /// </summary>
        [DataMember]
        public List<NotRestoredElement> NotRestored = new List<NotRestoredElement>();

        public DownloadResult()
        {
        }
    }
}
