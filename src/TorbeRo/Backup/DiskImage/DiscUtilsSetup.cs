using DiscUtils.Ntfs;
using DiscUtils.Setup;

namespace TorbeRo.Backup.DiskImage
{
	/// <summary>
	/// Registers the disk formats (raw, VHD) and file systems (NTFS) of the DiscUtils package, which
	/// VirtualDisk.OpenDisk and the volume managers find only once registered.
	/// </summary>
	public static class DiscUtilsSetup
	{
		private static readonly object Lock = new object();
		private static bool registered;

		public static void Register()
		{
			lock ( Lock )
			{
				if ( !registered )
				{
					SetupHelper.RegisterAssembly( typeof( DiscUtils.Vhd.Disk ).Assembly );
					SetupHelper.RegisterAssembly( typeof( NtfsFileSystem ).Assembly );
					SetupHelper.RegisterAssembly( typeof( DiscUtils.Raw.Disk ).Assembly );
					registered = true;
				}
			}
		}
	}
}
