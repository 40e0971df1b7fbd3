using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Base;

namespace TorbeRo.Backup.CommandLine
{
}
