/*
 * Output for editing a network share: an info string plus a share holding a login and a share
 * string. The constructor creates Share, so it is not null right after construction.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using TorbeRo.Base.CommandLine;

namespace TorbeRo.Backup.CommandLine.Output
{
    [DataContract]
    [Serializable]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class NetWorkShareEdit : OutputObjectBase
    {
        [DataMember]
        public string Info { get; set; }

        [DataMember]
        public NetWorkShare Share { get; set; }

        public NetWorkShareEdit()
        {
            Share = new NetWorkShare();
        }
    }
}
