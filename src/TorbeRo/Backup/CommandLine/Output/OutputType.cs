/*
 * Lists two output targets, each pinned to an explicit integer value.
 */
using System.Reflection;

namespace TorbeRo.Backup.CommandLine.Output
{
    [Obfuscation]
    public enum OutputType
    {
        StdOut = 0,
        Pipe = 1
    }
}
