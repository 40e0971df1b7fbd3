/*
 * Output for deleting files and folders: account info, the paths asked for and the paths actually
 * deleted.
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
    public class DeleteFilesAndFoldersInfo : OutputObjectBase
    {
        [DataMember]
        public AccountInfo Account { get; set; }
        [DataMember]
        public List<string> ToDelete { get; set; }
        [DataMember]
        public List<string> Deleted { get; set; }

        /// <summary>
        /// All three members are created here, so callers can fill the lists without null checks
        /// after normal construction.
        /// </summary>
        public DeleteFilesAndFoldersInfo()
        {
            Account = new AccountInfo();
            ToDelete = new List<string>();
            Deleted = new List<string>();

        }
    }
}
