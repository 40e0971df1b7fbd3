using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using TorbeRo.Backup.DiskImage.data;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.DBUtils;
using TorbeRo.Backup.Engine.DiskImage;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Status.Error;
using TorbeRo.Base.Encryption;
using VolumeInfo = TorbeRo.Backup.DiskImage.data.VolumeInfo;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// Runs an image-based plan: reads the enabled disks of the plan from a snapshot, block by block
	/// (the disk's partition-table areas and its enabled, supported volumes), and stores them as
	/// <see cref="DiskImageStore"/> describes. A disk's version is full on the plan's first run, when
	/// full is forced, or when its block size, capacity or disk id is new; otherwise it holds the
	/// blocks whose hash changed since the plan's previous backup.
	/// </summary>
	public static class DiskImagePlanRun
	{
		public const int DefaultBlockSize = 1024 * 1024;

		private const int HashSize = 20;

		public static void Run( BackupDiskImagePlan plan, PlanStatus status, bool forceFull, ICancelable cancel )
		{
			BaseConnection account = plan.GetActualConnection();
			if ( account == null )
			{
				throw new InvalidOperationException( "The plan's account no longer exists." );
			}
			if ( account.IsRestoreOnly )
			{
				throw new InvalidOperationException( "The plan's account " + account.DisplayName + " is restore-only." );
			}
			if ( plan.UseEncryption && string.IsNullOrEmpty( plan.EncryptionPassword ) )
			{
				throw new InvalidKeyException( "Encryption is on but no encryption password is set." );
			}
			var storage = new BackupStorage( account );
			DiskImageManifest previous = DiskImageStore.ReadManifests( storage, null ).LastOrDefault( stored => stored.PlanId == plan.ID );
			var manifest = new DiskImageManifest { PlanId = plan.ID, PlanName = plan.Name, BackupDateUTC = DateTime.UtcNow };
			List<DiskImageInfo> machineDisks = DiskCatalog.ReadDiskLayouts();
			var errors = new List<string>();
			try
			{
				BackUpDisks( plan, status, forceFull, cancel, storage, previous, manifest, machineDisks, errors );
			}
			finally
			{
				machineDisks.ForEach( disk => disk.Source.Dispose() );
			}
			if ( manifest.Files.Count > 0 && !cancel.IsCanceled )
			{
				manifest.IsFull = manifest.Files.All( file => file.IsFull );
				DiskImageStore.StoreManifest( storage, manifest, plan.UseCompression );
				ApplyRetention( plan, storage );
			}
			else if ( !cancel.IsCanceled )
			{
				errors.Add( "The plan has no disk to back up." );
			}
			if ( errors.Count > 0 )
			{
				status.Error = new BaseError( string.Join( Environment.NewLine, errors ) );
			}
		}

		/// <summary>
		/// Deletes the plan's backups that its retention no longer keeps once the retention delay has
		/// passed, manifest first, from storage and history; a kept incremental backup keeps those it
		/// builds on, back to the full one.
		/// </summary>
		private static void ApplyRetention( BackupDiskImagePlan plan, BackupStorage storage )
		{
			List<DiskImageManifest> backups = DiskImageStore.ReadManifests( storage, null ).Where( stored => stored.PlanId == plan.ID ).Reverse().ToList();
			bool needed = false;
			for ( int index = 0; index < backups.Count; index++ )
			{
				DateTime stored = BackupStorage.VersionTime( backups[ index ].StorageKey );
				bool keep = needed || PlanRunner.Kept( plan, backups.Take( index ).Select( backup => BackupStorage.VersionTime( backup.StorageKey ) ).ToList(), stored );
				needed = keep && !backups[ index ].IsFull;
				if ( keep )
					continue;
				new[] { backups[ index ].StorageKey }.Concat( backups[ index ].Files.Select( file => file.StorageKey ) ).ToList().ForEach( storage.Delete );
				PlanRunner.WriteLog( plan, "Retention deleted the backup of " + stored.ToString( "u", CultureInfo.InvariantCulture ) );
			}
		}

		/// <summary>
		/// Backs up each enabled disk of the plan into the manifest; what cannot be backed up goes to
		/// errors.
		/// </summary>
		private static void BackUpDisks( BackupDiskImagePlan plan, PlanStatus status, bool forceFull, ICancelable cancel, BackupStorage storage,
			DiskImageManifest previous, DiskImageManifest manifest, List<DiskImageInfo> machineDisks, List<string> errors )
		{
			int blockSize = plan.BlockSize > 0 ? plan.BlockSize : DefaultBlockSize;
			List<DiskInfoCommunication> described = new DiskInfoProvider().GetDisks( null ).ToList();
			foreach ( DiskInfoCommunication planDisk in plan.DiskInfo.Where( disk => disk.Enabled ) )
			{
				if ( cancel.IsCanceled )
				{
					break;
				}
				DiskImageInfo disk = machineDisks.FirstOrDefault( candidate => candidate.GetDiskId() == planDisk.DiskId );
				if ( disk == null )
				{
					errors.Add( "Disk " + planDisk.DiskId + " is not on this machine." );
					storage.History.AddHistoryRecord( plan.ID, OperationTypes.Backup, DiskImageStore.DiskFile( plan.ID, planDisk.DiskId ), errors[ errors.Count - 1 ] );
					status.FailedFileCount++;
					continue;
				}
				errors.AddRange( EnableVolumes( planDisk, disk ) );
				DiskImageManifestFile previousFile = previous?.Files.FirstOrDefault( stored => stored.DiskId == planDisk.DiskId );
				bool full = forceFull || previousFile == null || previousFile.BlockSize != blockSize || previousFile.Capacity != disk.Source.Capacity;
				var file = new DiskImageManifestFile
				{
					DiskId = planDisk.DiskId, HistoryPath = DiskImageStore.DiskFile( plan.ID, planDisk.DiskId ), IsFull = full,
					Revision = full ? 0 : previousFile.Revision + 1, BlockSize = blockSize, Capacity = disk.Source.Capacity
				};
				string temp = Path.GetTempFileName();
				try
				{
					using ( var content = new FileStream( temp, FileMode.Create, FileAccess.ReadWrite ) )
					{
						if ( !WriteBlocks( disk, file, full ? null : ReadHashes( previousFile.BlockHashes ), content, !plan.DisableVSS, plan.ID, cancel ) )
						{
							break;
						}
						content.Position = 0;
						FileVersion stored = DiskImageStore.Store( storage, plan.ID, file.HistoryPath, manifest.BackupDateUTC, content, plan.UseCompression,
							BackupStorage.EncryptionOf( plan.UseEncryption, plan.EncryptionAlgorithm, plan.EncryptionKeySize ), plan.EncryptionPassword );
						file.StorageKey = stored.StorageKey;
						file.StoredSize = stored.CompressedSize;
						status.DataSize += stored.CompressedSize;
						status.UploadedFileCount++;
						storage.History.AddHistoryRecord( plan.ID, OperationTypes.Backup, file.HistoryPath, null );
					}
				}
				finally
				{
					File.Delete( temp );
				}
				manifest.Files.Add( file );
				manifest.DiskInfo.Add( DescribeBackedUp( described.First( candidate => candidate.DiskId == planDisk.DiskId ), disk ) );
			}
		}

		/// <summary>
		/// Enables the disk's volumes that the plan enables and that can be backed up; tells of the
		/// others the plan enables.
		/// </summary>
		private static IEnumerable<string> EnableVolumes( DiskInfoCommunication planDisk, DiskImageInfo disk )
		{
			var errors = new List<string>();
			foreach ( VolumeInfoCommunication wanted in planDisk.Volumes.Where( volume => volume.Enabled ) )
			{
				VolumeInfo volume = disk.GetVolumes().FirstOrDefault( candidate => candidate.Identity == wanted.Identity );
				if ( volume == null || !volume.Supported || volume.Extent.Count != 1 )
				{
					errors.Add( "Volume " + wanted.Identity + " of disk " + planDisk.DiskId + ( volume == null ? " is not on the disk." : " cannot be backed up." ) );
					continue;
				}
				volume.Enabled = true;
			}
			return errors;
		}

		/// <summary>
		/// The ranges of the disk that a backup reads: its partition tables (the sectors before the
		/// first volume, an MBR disk's extended boot records, a GPT disk's backup table at the end) and
		/// its enabled volumes, each with the volume it lies in (null for the tables).
		/// </summary>
		private static List<Tuple<long, long, VolumeInfo>> Ranges( DiskImageInfo disk )
		{
			var ranges = new List<Tuple<long, long, VolumeInfo>>();
			long firstVolume = disk.GetVolumes().Count == 0 ? disk.Source.Capacity : disk.GetVolumes().Min( volume => volume.Extent[ 0 ].StartOffset );
			if ( disk.GetPartitionTableType() != PartitionTableType.None && firstVolume > 0 )
			{
				ranges.Add( Tuple.Create( 0L, firstVolume, (VolumeInfo)null ) );
			}
			var bios = disk.Source.Partitions as BiosPartitionTable;
			if ( bios != null )
			{
				ranges.AddRange( bios.GetMetadataDiskExtents().Where( extent => extent.Start >= firstVolume )
					.Select( extent => Tuple.Create( extent.Start, extent.Length, (VolumeInfo)null ) ) );
			}
			var gpt = disk.Source.Partitions as GuidPartitionTable;
			if ( gpt != null )
			{
				long tableEnd = ( gpt.LastUsableSector + 1 ) * DiskImageReader.SectorSize;
				ranges.Add( Tuple.Create( tableEnd, disk.Source.Capacity - tableEnd, (VolumeInfo)null ) );
			}
			ranges.AddRange( disk.GetVolumes().Where( volume => volume.Enabled )
				.Select( volume => Tuple.Create( volume.Extent[ 0 ].StartOffset, volume.Extent[ 0 ].Length, volume ) ) );
			return ranges.OrderBy( range => range.Item1 ).ToList();
		}

		/// <summary>
		/// Writes the disk's version: every block of its ranges, or with previous hashes only the blocks
		/// that changed; records the hashes of all blocks in the file. False when the run was stopped.
		/// </summary>
		private static bool WriteBlocks( DiskImageInfo disk, DiskImageManifestFile file, Dictionary<long, byte[]> previous, Stream content,
			bool useVss, Guid taskId, ICancelable cancel )
		{
			var writer = new BinaryWriter( content, Encoding.UTF8, true );
			writer.Write( Encoding.ASCII.GetBytes( DiskImageStore.Magic ) );
			writer.Write( file.BlockSize );
			writer.Write( file.Capacity );
			writer.Write( file.IsFull );
			writer.Write( file.Revision );
			var hashes = new MemoryStream();
			var hashWriter = new BinaryWriter( hashes );
			byte[] buffer = new byte[ file.BlockSize ];
			disk.SetEnabled( true );
			disk.TakeSnapshot( useVss, false, taskId, !useVss );
			try
			{
				using ( SHA1 sha = SHA1.Create() )
				{
					foreach ( Tuple<long, long, VolumeInfo> range in Ranges( disk ) )
					{
						using ( SparseStream volume = range.Item3 == null ? null : disk.OpenVolume( range.Item3 ) )
						{
							for ( long done = 0; done < range.Item2; done += file.BlockSize )
							{
								if ( cancel.IsCanceled )
								{
									return false;
								}
								int length = (int)Math.Min( file.BlockSize, range.Item2 - done );
								long offset = range.Item1 + done;
								if ( volume == null )
								{
									disk.ReadSnapshot( offset, buffer, length );
								}
								else
								{
									volume.Position = done;
									JsonReader.ReadFully( volume, buffer, 0, length );
								}
								byte[] hash = sha.ComputeHash( buffer, 0, length );
								hashWriter.Write( offset );
								hashWriter.Write( length );
								hashWriter.Write( hash );
								byte[] before;
								if ( previous == null || !previous.TryGetValue( offset, out before ) || !before.SequenceEqual( BitConverter.GetBytes( length ).Concat( hash ) ) )
								{
									writer.Write( offset );
									writer.Write( length );
									writer.Write( buffer, 0, length );
								}
							}
						}
					}
				}
			}
			finally
			{
				disk.ReleaseSnapshot();
			}
			writer.Write( -1L );
			writer.Flush();
			file.BlockHashes = Convert.ToBase64String( hashes.ToArray() );
			return true;
		}

		/// <summary>
		/// The hashes of a file's blocks, by offset; the length is part of the hash key.
		/// </summary>
		private static Dictionary<long, byte[]> ReadHashes( string blockHashes )
		{
			var hashes = new Dictionary<long, byte[]>();
			var reader = new BinaryReader( new MemoryStream( Convert.FromBase64String( blockHashes ?? string.Empty ) ) );
			while ( reader.BaseStream.Position < reader.BaseStream.Length )
			{
				long offset = reader.ReadInt64();
				int length = reader.ReadInt32();
				hashes[ offset ] = BitConverter.GetBytes( length ).Concat( reader.ReadBytes( HashSize ) ).ToArray();
			}
			return hashes;
		}

		/// <summary>
		/// The disk as it is now, enabled, with the volumes that were backed up enabled.
		/// </summary>
		private static DiskInfoCommunication DescribeBackedUp( DiskInfoCommunication now, DiskImageInfo disk )
		{
			now.Enabled = true;
			foreach ( VolumeInfoCommunication volume in now.Volumes )
			{
				volume.Enabled = disk.GetVolumes().Any( read => read.Identity == volume.Identity && read.Enabled );
			}
			return now;
		}
	}
}
