/*
 * Plan output object for the command line: OutputObjectBase plus a serialized plan Id. Both the
 * constructor and Clear set Id to new Guid(), the empty Guid, and Clear then resets the base.
 */
#region

using System;
using System.Reflection;
using System.Runtime.Serialization;

#endregion

namespace TorbeRo.Backup.CommandLine.Output
{
    [Obfuscation]
    [DataContract]
    public class PlanOutputObject:global::TorbeRo.Base.CommandLine.OutputObjectBase
    {
        [DataMember]
        public Guid Id;

        public PlanOutputObject()
        {
            Id = new Guid();
        }


        public override void Clear()
        {
            Id = new Guid();
            base.Clear();
        }
    }
}
