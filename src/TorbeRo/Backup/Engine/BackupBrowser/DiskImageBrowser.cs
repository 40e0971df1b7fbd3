using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorbeRo.Backup.Engine.BackupBrowser.DiskImage;
using TorbeRo.Backup.Engine.Cloud.Connection;

namespace TorbeRo.Backup.Engine.BackupBrowser
{
	/// <summary>
	/// Finds the disk-image backups stored in an account.
	/// </summary>
	public class DiskImageBrowser
	{
		private readonly BaseConnection connection;
		private readonly string password;

		public DiskImageBrowser(BaseConnection connection, string password)
		{
			this.connection = connection;
			this.password = password;
		}

		/// <summary>
		/// Every disk-image backup in the account, oldest first.
		/// </summary>
		public List<DiskImageBackup> GetDiskImageBackups()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The backup made at the local date and time given as text in the current culture, or
		/// null. A time without seconds matches any second of that minute.
		/// </summary>
		public DiskImageBackup GetDiskImageByVersion(string version)
		{
			DateTime date;
			if (!DateTime.TryParse(version, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out date))
			{
				return null;
			}
			return date.Second == 0 ? FindBackup(date, TimeSpan.TicksPerMinute) : FindBackupForBackupDate(date);
		}

		/// <summary>
		/// The backup made at the given local date and time, to the second, or null.
		/// </summary>
		public DiskImageBackup FindBackupForBackupDate(DateTime localDate)
		{
			return FindBackup(localDate, TimeSpan.TicksPerSecond);
		}

		/// <summary>
		/// The newest backup, or null when there is none.
		/// </summary>
		public DiskImageBackup GetLastCompleteDiskImage()
		{
			return GetDiskImageBackups().OrderByDescending(backup => backup.ModifyDateUTC).FirstOrDefault();
		}

		private DiskImageBackup FindBackup(DateTime localDate, long precisionTicks)
		{
			long wanted = localDate.Ticks / precisionTicks;
			return GetDiskImageBackups().FirstOrDefault(backup => backup.ModifyDateUTC.ToLocalTime().Ticks / precisionTicks == wanted);
		}
	}
}
