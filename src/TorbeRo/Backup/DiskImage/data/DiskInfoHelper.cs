using System.Collections.Generic;
using System.Linq;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// Helpers over lists of disks.
	/// </summary>
	public static class DiskInfoHelper
	{
		/// <summary>
		/// Names a backup after its volumes: their mount points, or their labels where they have
		/// none, joined by ", ". Disabled volumes count only with includeDisabled.
		/// </summary>
		public static string GetBackupName(IEnumerable<DiskInfoCommunication> disks, bool includeDisabled)
		{
			IEnumerable<string> names = disks
				.SelectMany(disk => disk.Volumes)
				.Where(volume => includeDisabled || volume.Enabled)
				.Select(volume => volume.MountPointsInfo.Length > 0 ? volume.MountPointsInfo : volume.Label)
				.Where(name => !string.IsNullOrEmpty(name));
			return string.Join(", ", names);
		}

		/// <summary>
		/// Writes drive-letter mount points in one form, upper case with a trailing backslash
		/// ("c:" becomes "C:\").
		/// </summary>
		public static void FixDriveLetters(DiskInfoCommunication[] disks)
		{
			foreach (VolumeInfoCommunication volume in disks.SelectMany(disk => disk.Volumes))
			{
				if (volume.MountPoints == null)
				{
					continue;
				}
				for (int i = 0; i < volume.MountPoints.Length; i++)
				{
					string point = volume.MountPoints[i];
					if (point.Length >= 2 && point.Length <= 3 && char.IsLetter(point[0]) && point[1] == ':')
					{
						volume.MountPoints[i] = char.ToUpperInvariant(point[0]) + ":\\";
					}
				}
			}
		}

		/// <summary>
		/// Chooses what a new image plan backs up: every supported volume that is mounted or that the
		/// system needs (detached volumes are left out), and every disk with such a volume.
		/// </summary>
		public static void SelectDefaultVolumes(IEnumerable<DiskInfoCommunication> disks)
		{
			foreach (DiskInfoCommunication disk in disks)
			{
				foreach (VolumeInfoCommunication volume in disk.Volumes)
				{
					volume.Enabled = volume.Supported && (volume.RequiredBySystem || (volume.MountPoints != null && volume.MountPoints.Length > 0));
				}
				disk.Enabled = disk.Volumes.Any(volume => volume.Enabled);
			}
		}

		/// <summary>
		/// The disks in disk-number order.
		/// </summary>
		public static IEnumerable<DiskInfoCommunication> GetOrderedDisks(DiskInfo disks)
		{
			return disks.OrderBy(disk => disk.DiskNumber);
		}
	}
}
