/*
 * Lists network shares for output. NetWorkShareList holds NetWorkShareExt entries, which add an
 * availability string to the login and share inherited from NetWorkShare.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using TorbeRo.Base.CommandLine;

namespace TorbeRo.Backup.CommandLine.Output
{
    [DataContract]
    [Serializable]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class NetWorkShareList : OutputObjectBase
    {
        [DataMember]
        public List<NetWorkShareExt> Shares { get; set; }

        /// <summary>
        /// Creates the list in the constructor, so entries can be added straight away.
        /// </summary>
        public NetWorkShareList()
        {
            Shares = new List<NetWorkShareExt>();
        }
    }

    [DataContract]
    [Serializable]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class NetWorkShare
    {
        [DataMember]
        public string Login { get; set; }

        [DataMember]
        public string Share { get; set; }
    }

    [DataContract]
    [Serializable]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class NetWorkShareExt : NetWorkShare
    {
        [DataMember]
        public string Available { get; set; }

        public NetWorkShareExt()
        {
            // Every new entry starts with the fixed text "Not tested" and keeps it until a caller
            // sets Available.
            Available = "Not tested";
        }
    }
}
