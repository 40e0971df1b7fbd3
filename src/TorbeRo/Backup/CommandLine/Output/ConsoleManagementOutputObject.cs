/*
 * Collects message strings for structured output. AddNotification appends in call order, and Clear
 * empties the list before running the base class's Clear.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using TorbeRo.Base.CommandLine;

namespace TorbeRo.Backup.CommandLine.Output
{
    [DataContract]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class ConsoleManagementOutputObject : OutputObjectBase
    {
        [DataMember]
        public List<string> Messages = new List<string>();

        public void AddNotification(string message)
        {
            Messages.Add(message);
        }

        public override void Clear()
        {
            Messages.Clear(); base.Clear();
        }
    }
}
