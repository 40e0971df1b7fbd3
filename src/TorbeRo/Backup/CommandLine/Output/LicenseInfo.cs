/*
 * Pairs a user string with a Guid for structured output. The two-argument constructor stores
 * userEmail in User as given.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using TorbeRo.Base.CommandLine;

namespace TorbeRo.Backup.CommandLine.Output
{
    [DataContract]
    [Serializable]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class LicenseInfo : OutputObjectBase
    {
        public LicenseInfo()
        {
            Id = new Guid();
            User = "";
        }
        public LicenseInfo(Guid id, string userEmail)
        {
            Id = id;
            User = userEmail;
        }
        [DataMember]
        public string User { get; set; }
        [DataMember]
        public Guid Id { get; set; }
    }
}
