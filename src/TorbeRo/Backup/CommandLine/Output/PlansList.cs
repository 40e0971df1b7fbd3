/*
 * Serializable list of plans for command-line output; AddPlanToList wraps its four values in a
 * nested Plan and appends it, and ClearList empties the list.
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
    [DataContract]
    public class PlansList
    {
        [DataMember]
        public List<Plan> Plans = new List<Plan>();

        public void AddPlanToList(string name, Guid id, string tag, string result)
        {
            var current = new Plan(name, id, tag, result);
            Plans.Add(current);
        }

        public void ClearList()
        {
            Plans.Clear();
        }

        [Obfuscation]
        [DataContract]
        public class Plan
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public Guid ID { get; set; }
            [DataMember] public string Result { get; set; }
            [DataMember] public string Tag { get; set; }

            public Plan()
            {
            }

            /// <summary>
            /// Parameter order is name, id, tag, result, unlike the property order; AddPlanToList
            /// passes its values in this same order, so a swap at either site mixes Tag and Result.
            /// </summary>
            public Plan(string name, Guid id, string tag, string result)
            {
                Name = name;
                ID = id;
                Result = result;
                Tag = tag;
            }
        }
    }
}
