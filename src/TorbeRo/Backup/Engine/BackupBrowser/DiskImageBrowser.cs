using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorbeRo.Backup.Engine.BackupBrowser.DiskImage;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.DiskImage;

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
		/// Every disk-image backup in the account, oldest first. An incremental backup builds on the
		/// plan's backup before it, so deleting a backup deletes the incremental ones after it up to
		/// the plan's next full backup too.
		/// </summary>
		public List<DiskImageBackup> GetDiskImageBackups()
		{
			var backups = new List<DiskImageBackup>();
			var storage = new BackupStorage( connection );
			foreach ( DiskImageManifest manifest in DiskImageStore.ReadManifests( storage, password ) )
			{
				var backup = new DiskImageBackup { DiskInfo = manifest.DiskInfo, IsFull = manifest.IsFull, ModifyDateUTC = manifest.BackupDateUTC };
				backup.Items.Add( new BackupVersion( null, DiskImageStore.ManifestFile( manifest.PlanId ) ) { StorageKey = manifest.StorageKey, CompressedSize = manifest.StoredSize } );
				foreach ( DiskImageManifestFile file in manifest.Files )
				{
					backup.Data().Files.Add( new DiskImageFile { HistoryPath = file.HistoryPath } );
					backup.Items.Add( new BackupVersion( null, file.HistoryPath ) { StorageKey = file.StorageKey, CompressedSize = file.StoredSize } );
				}
				foreach ( DiskImageBackup earlier in manifest.IsFull ? new DiskImageBackup[ 0 ] : Chain( backups, manifest.PlanId ) )
				{
					earlier.Dependents.Add( backup );
				}
				backup.PlanId = manifest.PlanId;
				backups.Add( backup );
			}
			return backups;
		}

		/// <summary>
		/// The plan's backups that a new incremental one builds on: its last full one and those after.
		/// </summary>
		private static IEnumerable<DiskImageBackup> Chain( List<DiskImageBackup> backups, Guid planId )
		{
			List<DiskImageBackup> plans = backups.Where( backup => backup.PlanId == planId ).ToList();
			int lastFull = plans.FindLastIndex( backup => backup.IsFull );
			return lastFull < 0 ? plans : plans.Skip( lastFull );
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
