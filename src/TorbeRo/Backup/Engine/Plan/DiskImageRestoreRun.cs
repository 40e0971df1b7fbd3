using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DiscUtils;
using TorbeRo.Backup.DiskImage.data;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.DBUtils;
using TorbeRo.Backup.Engine.DiskImage;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Status.Error;
using TorbeRo.Base.StreamImpl;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// The run of an image restore plan, and of the plans that restore machines to a cloud, as
	/// <see cref="PlanRunner"/> starts it. It restores the newest image backup in the plan's account
	/// (under RestoreSourcePrefix as the backup folder, when set), or the newest not after PointInTime,
	/// that holds the plan's source disks; a disk is read from its last full version and the
	/// incremental ones after it (<see cref="DiskImageStore"/>). To a Disk, each configured source disk
	/// goes onto its destination disk of this machine, or with SpecificPartitions each chosen volume
	/// onto its destination volume. Otherwise each source disk (every disk of the backup when none is
	/// configured) becomes an image file: in DiskImageFileFormat in the Destination folder, or for a
	/// cloud a VHD of the machine that the cloud's compute API makes in the target account. A plan
	/// that restores machines to a cloud restores to the cloud whose settings it has. Each disk
	/// restored is recorded in history and the plan's log.
	/// </summary>
	internal class DiskImageRestoreRun
	{
		private readonly RestoreDiskImagePlanBase plan;
		private readonly PlanStatus status;
		private readonly ICancelable cancel;
		private readonly BackupStorage storage;
		private readonly List<DiskImageManifest> manifests;
		private readonly List<string> errors = new List<string>();
		private DiskImageManifest backup;

		private DiskImageRestoreRun( RestoreDiskImagePlanBase plan, PlanStatus status, ICancelable cancel )
		{
			this.plan = plan;
			this.status = status;
			this.cancel = cancel;
			storage = new BackupStorage( RestorePlanRunner.SourceAccount( plan ) );
			DateTime until = plan.RestoreType == RestoreType.CustomPoint ? plan.PointInTime.ToUniversalTime() : DateTime.MaxValue;
			manifests = DiskImageStore.ReadManifests( storage, null ).Where( manifest => manifest.BackupDateUTC <= until ).ToList();
		}

		public static void Run( RestoreDiskImagePlanBase plan, PlanStatus status, ICancelable cancel )
		{
			new DiskImageRestoreRun( plan, status, cancel ).Run();
		}

		private void Run()
		{
			var image = plan as RestoreDiskImagePlan ?? new RestoreDiskImagePlan
			{
				DiskImageRestoreType = plan.RestoreToEC2 != null ? DiskImageRestoreTypeEnum.EC2 : plan.RestoreToGCE != null ? DiskImageRestoreTypeEnum.GCE : DiskImageRestoreTypeEnum.AzureCreateNewVM
			};
			DiskImageRestoreTypeEnum kind = image.DiskImageRestoreType;
			List<RestoreDiskConfigurationItem> items = image.RestoreDiskConfiguration;
			List<Guid> disks = items.Select( item => item.SourceDiskId ).Concat( items.SelectMany( item => item.RestoreVolumes.Select( volume => volume.DiskId ) ) )
				.Where( disk => disk != Guid.Empty ).Distinct().ToList();
			backup = manifests.LastOrDefault( manifest => disks.All( disk => manifest.Files.Any( file => file.DiskId == disk ) ) );
			if ( backup == null )
			{
				throw new InvalidOperationException( "The account holds no image backup of the plan's disks" + ( plan.RestoreType == RestoreType.CustomPoint ? " up to " + plan.PointInTime + "." : "." ) );
			}
			PlanRunner.WriteLog( plan, "Restoring the backup of " + backup.BackupDateUTC.ToLocalTime() + " made by plan " + backup.PlanName + "." );
			if ( kind == DiskImageRestoreTypeEnum.Disk )
			{
				RestoreToDisks( items, image.SpecificPartitions );
			}
			else
			{
				string format = kind == DiskImageRestoreTypeEnum.TordaFenDiskImage ? image.DiskImageFileFormat.ToUpperInvariant() : CloudVmApi.DiskFormat;
				string folder = kind == DiskImageRestoreTypeEnum.TordaFenDiskImage ? image.Destination : CreateMachine( kind );
				Directory.CreateDirectory( folder );
				foreach ( Guid disk in disks.Count > 0 ? disks : backup.Files.Select( file => file.DiskId ).ToList() )
				{
					string path = Path.Combine( folder, disk + "." + format.ToLowerInvariant() );
					Restore( path, () => VirtualDisk.CreateDisk( format, format == "VHD" ? "dynamic" : string.Empty, path, Capacity( disk ), null, null ),
						target => Copy( disk, target, 0, Capacity( disk ), 0 ) );
				}
			}
			if ( errors.Count > 0 )
			{
				status.Error = new BaseError( string.Join( Environment.NewLine, errors ) );
			}
		}

		/// <summary>
		/// Writes each configured source disk onto its destination disk, or with partitions each
		/// chosen volume onto its destination volume.
		/// </summary>
		private void RestoreToDisks( List<RestoreDiskConfigurationItem> items, bool partitions )
		{
			if ( items.Count == 0 )
			{
				throw new InvalidOperationException( "The plan names no disk to restore onto." );
			}
			List<DiskInfoCommunication> machineDisks = new DiskInfoProvider().GetDisks( null ).ToList();
			foreach ( RestoreDiskConfigurationItem item in items )
			{
				item.Activate( backup.DiskInfo );
				item.ActivateDestination( machineDisks );
				Restore( item.DestinationDisk == null ? "Disk " + item.DestinationDiskId : item.DestinationDisk.ToString(), () => DiskCatalog.OpenForWriting( item.DestinationDiskId ), target =>
				{
					if ( !partitions )
					{
						Copy( item.SourceDiskId, target, 0, Capacity( item.SourceDiskId ), 0 );
						return;
					}
					foreach ( RestoreVolumeItem volume in item.RestoreVolumes )
					{
						if ( volume.SourceVolume == null || volume.DestinationVolume == null || volume.DestinationVolume.Length < volume.SourceVolume.Length )
						{
							throw new InvalidOperationException( "Volume " + volume.SourceVolumeIdentity + " of the backup does not fit onto volume " + volume.DestinationVolumeIdentity + "." );
						}
						Copy( volume.DiskId, target, volume.SourceVolume.Extent[ 0 ].StartOffset, volume.SourceVolume.Length, volume.DestinationVolume.Extent[ 0 ].StartOffset );
					}
				} );
			}
		}

		/// <summary>
		/// Has the cloud's compute API make the machine in the target account, with the plan's
		/// settings for that cloud; the folder that takes its disks.
		/// </summary>
		private string CreateMachine( DiskImageRestoreTypeEnum kind )
		{
			bool ec2 = kind == DiskImageRestoreTypeEnum.EC2, gce = kind == DiskImageRestoreTypeEnum.GCE;
			object settings = ec2 ? plan.RestoreToEC2 : gce ? plan.RestoreToGCE : (object)plan.RestoreToAzure;
			if ( settings == null )
			{
				throw new InvalidOperationException( "The plan has no settings for the cloud it restores to." );
			}
			Guid accountId = ec2 ? plan.RestoreToEC2.EC2ConnectionId : gce ? plan.RestoreToGCE.GCEConnectionId : plan.RestoreToAzure.AzureVMConnectionID;
			BaseConnection account = EngineSettings.Instance.Accounts.FirstOrDefault( candidate => candidate.ID == accountId );
			if ( account == null )
			{
				throw new InvalidOperationException( "The account the plan restores to no longer exists." );
			}
			return CloudVmApi.CreateMachine( account, ec2 || gce ? null : plan.RestoreToAzure.BucketName, plan.Name, settings );
		}

		/// <summary>
		/// Opens the target and writes to it, recording the outcome in history, the log and the status.
		/// </summary>
		private void Restore( string name, Func<VirtualDisk> open, Action<VirtualDisk> write )
		{
			string error = null;
			try
			{
				using ( VirtualDisk target = open() )
				{
					if ( target == null )
					{
						throw new InvalidOperationException( "The disk is not on this machine." );
					}
					write( target );
				}
				status.UploadedFileCount++;
			}
			catch ( Exception e ) when ( e is IOException || e is InvalidDataException || e is InvalidOperationException || e is NotSupportedException || e is UnauthorizedAccessException )
			{
				error = e.Message;
				errors.Add( name + ": " + error );
				status.FailedFileCount++;
			}
			storage.History.AddHistoryRecord( plan.ID, OperationTypes.Restore, name, error );
			PlanRunner.WriteLog( plan, ( error == null ? "Restored " : "Failed " ) + name + ( error == null ? string.Empty : ": " + error ) );
		}

		private long Capacity( Guid disk )
		{
			return backup.Files.First( file => file.DiskId == disk ).Capacity;
		}

		/// <summary>
		/// Writes the bytes [start, start + length) of the backed-up disk, as they were at the backup,
		/// onto the target at the offset at.
		/// </summary>
		private void Copy( Guid disk, VirtualDisk target, long start, long length, long at )
		{
			if ( at + length > target.Capacity )
			{
				throw new InvalidOperationException( "The target is smaller than the disk " + disk + " of the backup." );
			}
			Stream content = target.Content;
			foreach ( DiskImageManifestFile file in Versions( disk ) )
			{
				StoredVersionHeader header;
				using ( var reader = new BinaryReader( StoredVersion.OpenContent( storage.Storage.OpenRead( file.StorageKey ), plan.EncryptionPassword, out header ) ) )
				{
					if ( Encoding.ASCII.GetString( reader.ReadBytes( DiskImageStore.Magic.Length ) ) != DiskImageStore.Magic )
					{
						throw new InvalidDataException( file.StorageKey + " holds no disk image." );
					}
					var buffer = new byte[ reader.ReadInt32() ];
					// The capacity, full flag and revision, which the manifest tells too.
					reader.ReadBytes( sizeof( long ) + sizeof( bool ) + sizeof( int ) );
					for ( long offset = reader.ReadInt64(); offset >= 0; offset = reader.ReadInt64() )
					{
						if ( cancel.IsCanceled )
						{
							throw new OperationCanceledException( "The run was stopped." );
						}
						int count = reader.ReadInt32();
						JsonReader.ReadFully( reader.BaseStream, buffer, 0, count );
						if ( offset >= start && offset < start + length )
						{
							content.Position = offset - start + at;
							content.Write( buffer, 0, count );
							status.DataSize += count;
						}
					}
				}
			}
		}

		/// <summary>
		/// The stored versions of the disk that make up its content at the backup: the last full
		/// version of the backup's plan and the incremental ones after it, oldest first.
		/// </summary>
		private List<DiskImageManifestFile> Versions( Guid disk )
		{
			var versions = new List<DiskImageManifestFile>();
			foreach ( DiskImageManifest manifest in manifests.Where( manifest => manifest.PlanId == backup.PlanId && manifest.BackupDateUTC <= backup.BackupDateUTC ).Reverse() )
			{
				DiskImageManifestFile file = manifest.Files.FirstOrDefault( candidate => candidate.DiskId == disk );
				if ( file == null )
				{
					break;
				}
				versions.Insert( 0, file );
				if ( file.IsFull )
				{
					return versions;
				}
			}
			throw new InvalidDataException( "The full backup that the backup of disk " + disk + " builds on is missing." );
		}
	}
}
