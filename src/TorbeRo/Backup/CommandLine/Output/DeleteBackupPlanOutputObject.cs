/*
 * Adds no members, so its serialized form carries only what OutputObjectBase defines, under its
 * own data-contract type.
 */
using System.Reflection;
using System.Runtime.Serialization;
using TorbeRo.Base.CommandLine;

namespace TorbeRo.Backup.CommandLine.Output
{
    [DataContract]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class DeleteBackupPlanOutputObject : OutputObjectBase
    {
    }
}
