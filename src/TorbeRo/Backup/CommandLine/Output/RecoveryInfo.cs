/*
 * Output object for a recovery command: a recovery type, a destination path and an ordered list of
 * step texts, all serialized.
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
    public class RecoveryInfo : Base.CommandLine.OutputObjectBase
    {
        [DataMember]
        public string RecoveryType { get; set; }

        [DataMember]
        public string DestinationPath { get; set; }

        [DataMember]
        public List<string> Steps { get; set; }

        /// <summary>
        /// Members start as empty strings and an empty list rather than null.
        /// </summary>
        public RecoveryInfo()
        {
            RecoveryType = "";
            DestinationPath = "";
            Steps = new List<string>();
        }
    }
}
