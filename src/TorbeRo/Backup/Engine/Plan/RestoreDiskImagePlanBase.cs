using System;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A plan that restores disk images, to disks, image files or cloud machines.
	/// </summary>
	public abstract class RestoreDiskImagePlanBase : BaseRestorePlan
	{
		public RestoreToEC2Args RestoreToEC2 { get; set; }

		/// <summary>
		/// The helper instance a restore to EC2 runs on; null when none is used.
		/// </summary>
		public RestoreToEC2Args RestoreToEC2TemporaryInstance { get; set; }

		public RestoreToAzureArgs RestoreToAzure { get; set; }

		public RestoreToGCEArgs RestoreToGCE { get; set; }

		/// <summary>
		/// The helper instance a restore to Google Compute Engine runs on; null when none is used.
		/// </summary>
		public RestoreToGCEArgs RestoreToGCETemporaryInstance { get; set; }

		/// <summary>
		/// The plan was made by the remote management service.
		/// </summary>
		public bool IsRemoteRestore { get; set; }

		/// <summary>
		/// The backup prefix a remote restore reads from.
		/// </summary>
		public string RemoteRestorePrefix { get; set; }

		/// <summary>
		/// The e-mail settings a remote restore brings for the engine; null when it brings none.
		/// </summary>
		public EngineNotificationSettings RemoteNotification { get; set; }
	}

	/// <summary>
	/// Where on Amazon EC2 a disk image is restored.
	/// </summary>
	public class RestoreToEC2Args
	{
		public enum EC2RestoreTypeEnum
		{
			ToImage,
			ToVolumes,
			CreateNewInstance,
			AMI = ToImage,
			Volume = ToVolumes,
			Instance = CreateNewInstance
		}

		public EC2RestoreTypeEnum EC2RestoreType { get; set; }

		public Guid EC2ConnectionId { get; set; }

		public string RegionName { get; set; }

		public string AvailabilityZone { get; set; }

		/// <summary>
		/// The instance type with '_' for '.', e.g. t2_micro.
		/// </summary>
		public string InstanceType { get; set; }

		public string SubnetId { get; set; }

		public string SecurityGroupName { get; set; }

		/// <summary>
		/// The IAM role given to the instance; empty for none.
		/// </summary>
		public string AIMRoleName { get; set; }
	}

	/// <summary>
	/// Where on Azure a disk image is restored.
	/// </summary>
	public class RestoreToAzureArgs
	{
		public enum AzureRestoreTypeEnum
		{
			NewVM,
			AttachDisksToVM,
			VirtualMachine = NewVM,
			OSDisk = AttachDisksToVM
		}

		public AzureRestoreTypeEnum AzureRestoreType { get; set; }

		public Guid AzureVMConnectionID { get; set; }

		public string InstanceName { get; set; }

		public string Location { get; set; }

		public string ResourceGroupName { get; set; }

		public string VMSize { get; set; }

		public string NetworkName { get; set; }

		public string SubnetName { get; set; }

		public string StorageName { get; set; }

		public string BootDiagnosticStorageName { get; set; }

		/// <summary>
		/// The container the restored disks are written to.
		/// </summary>
		public string BucketName { get; set; }
	}

	/// <summary>
	/// Where on Google Compute Engine a disk image is restored.
	/// </summary>
	public class RestoreToGCEArgs
	{
		public enum GCERestoreTypeEnum
		{
			NewDiskNewInstance,
			ExistingDiskNewInstance,
			ExistingDiskExistingInstance
		}

		public GCERestoreTypeEnum GCERestoreType { get; set; }

		public Guid GCEConnectionId { get; set; }

		public string Zone { get; set; }

		public string OsImageFamily { get; set; }
	}
}
