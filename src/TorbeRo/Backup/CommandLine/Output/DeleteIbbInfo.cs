/*
 * Output for deleting an image backup: account info, a backup name and the files that were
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
    public class DeleteIbbInfo : OutputObjectBase
    {
        [DataMember]
        public AccountInfo Account {get;set;}
        /// <summary>
        /// Has no DataMember, so data-contract serialization leaves it out, even though the
        /// constructor sets it.
        /// </summary>
        public string Backup { get; set; }
        [DataMember]
        public List<string> DeletedFiles { get; set; }

        public DeleteIbbInfo()
        {
            Account = new AccountInfo();
            Backup = "";
            DeletedFiles = new List<string>();
        }
    }
}
