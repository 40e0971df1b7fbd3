using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.DiskImage.BootImage;
using TorbeRo.Base;
using TorbeRo.Base.Runtime;

namespace TorbeRo.Backup.CommandLine
{
}
