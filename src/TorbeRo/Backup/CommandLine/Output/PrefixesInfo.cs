/*
 * Output shapes for listing backup prefixes: PrefixesInfo pairs an account with a list of
 * PrefixInfo entries, each a name plus a Default flag.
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
    public class PrefixesInfo : global::TorbeRo.Base.CommandLine.OutputObjectBase
    {
        [DataMember]
        public AccountInfo Account { get; set; }

        [DataMember]
        public List<PrefixInfo> Prefixes { get; set; }

        /// <summary>
        /// Account and Prefixes start as new objects, so a fresh instance serializes both sections
        /// instead of nulls.
        /// </summary>
        public PrefixesInfo()
        {
            Account = new AccountInfo();
            Prefixes = new List<PrefixInfo>();
        }
    }

    [DataContract]
    [Obfuscation]
    public class PrefixInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool Default { get; set; }

        /// <summary>
        /// Chains to the two-argument constructor with an empty name and Default false.
        /// </summary>
        public PrefixInfo():this("",false)
        {
            
        }

        public PrefixInfo(string name, bool isdefault)
        {
            Name = name;
            Default = isdefault;
        }

    }
}
