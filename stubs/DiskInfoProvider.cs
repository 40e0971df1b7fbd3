// Stand-in for the machine's disk service: lists the physical disks and volumes of this machine.
// Later it presents the disk-image files of a folder as the machine's disks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// Lists this machine's disks with their volumes.
	/// </summary>
	public class DiskInfoProvider
	{
		/// <summary>
		/// The disks of this machine, or only the one with the given id.
		/// </summary>
		public IEnumerable<DiskInfoCommunication> GetDisks(Guid? diskId)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Shared access to the machine's disk list.
	/// </summary>
	public class DiskInfoProvider2
	{
		private static readonly DiskInfoProvider2 Instance = new DiskInfoProvider2();

		/// <summary>
		/// The shared instance.
		/// </summary>
		public static DiskInfoProvider2 a()
		{
			return Instance;
		}

		/// <summary>
		/// All disks of this machine.
		/// </summary>
		public List<DiskInfoCommunication> A()
		{
			return new DiskInfoProvider().GetDisks(null).ToList();
		}
	}
}
