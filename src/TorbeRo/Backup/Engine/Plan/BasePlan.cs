using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan.Exchange;
using TorbeRo.Backup.Engine.Plan.VM;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.WindowsServer;
using TorbeRo.Base.Schedule;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A backup or restore plan: what to do, where to, and when. Plans are stored by PlanManager.
	/// </summary>
	[XmlInclude( typeof( Plan ) ), XmlInclude( typeof( BackupDatabasePlan ) ), XmlInclude( typeof( BackupDiskImagePlan ) )]
	[XmlInclude( typeof( BackupExchangePlan ) ), XmlInclude( typeof( BackupPostgreSQLPlan ) ), XmlInclude( typeof( BackupSystemImagePlan ) )]
	[XmlInclude( typeof( BackupVirtualMachinesESXiPlan ) ), XmlInclude( typeof( BackupVirtualMachinesHyperVPlan ) )]
	[XmlInclude( typeof( RestorePlan ) ), XmlInclude( typeof( RestoreDiskImagePlan ) ), XmlInclude( typeof( RestoreDatabasePlan ) )]
	[XmlInclude( typeof( RestoreDatabaseFilesPlan ) ), XmlInclude( typeof( HyperVRestorePlan ) ), XmlInclude( typeof( VmFileLevelRestorePlan ) )]
	[XmlInclude( typeof( RestoreVirtualMachinesToCloudPlan ) ), XmlInclude( typeof( CloudVMRestoreEC2Plan ) ), XmlInclude( typeof( ConsistencyCheckPlan ) )]
	public abstract class BasePlan
	{
		protected BasePlan()
		{
			ID = Guid.NewGuid();
			Schedule = new ScheduleSettings();
			Actions = new PlanActions();
		}

		public Guid ID { get; set; }

		public string Name { get; set; }

		public Guid ConnectionID { get; set; }

		public string Tag { get; set; }

		public ScheduleSettings Schedule { get; set; }

		public bool ForceMissedSchedule { get; set; }

		public NotificationSettings Notification { get; set; }

		public WindowsEventLogNotificationSettings WindowsEventLogNotification { get; set; }

		public bool SyncBeforeRun { get; set; }

		public bool SavePlanInCloud { get; set; }

		public bool UseEncryption { get; set; }

		[System.Runtime.Serialization.IgnoreDataMember]
		public string EncryptionPassword { get; set; }

		public PlanActions Actions { get; set; }

		/// <summary>
		/// The plan run after this one, if any.
		/// </summary>
		public Guid? NextExectutionPlan { get; set; }

		public bool ExecuteNextPlanOnlyIfSucces { get; set; }

		/// <summary>
		/// The state of the plan's last or current run; null when it has none.
		/// </summary>
		[XmlIgnore]
		public PlanStatus Status { get; set; }

		/// <summary>
		/// Raised by a run of the plan each time its status changes.
		/// </summary>
		public event EventHandler<PlanStatusEventArgs> StatusChanged;

		public void Start( bool forceFull, bool silent )
		{
			PlanRunner.Start( this, forceFull, status => StatusChanged?.Invoke( this, new PlanStatusEventArgs( status ) ) );
		}

		public void Stop( bool force )
		{
			PlanRunner.Stop( ID );
		}

		/// <summary>
		/// Reads the plan's status again from where its run saved it (see PlanStatus.SaveAlways); a
		/// purged plan's run leaves none behind, so it keeps the status its run ended with.
		/// </summary>
		public void RefreshStatus()
		{
			Status = PlanStatus.Load( ID ) ?? Status;
		}

		/// <summary>
		/// A deep copy of the plan under a new ID, so that saving it leaves this plan as it is.
		/// </summary>
		public BasePlan CreatePlanCopy()
		{
			var text = new StringWriter();
			PlanManager.Serializer.Serialize( text, this );
			var copy = (BasePlan)PlanManager.Serializer.Deserialize( new StringReader( text.ToString() ) );
			copy.ID = Guid.NewGuid();
			return copy;
		}

		/// <summary>
		/// The stored account the plan writes to or reads from; null when it no longer exists.
		/// </summary>
		public BaseConnection GetActualConnection()
		{
			return EngineSettings.Instance.Accounts.FirstOrDefault( account => account.ID == ConnectionID );
		}

		public string GetLogFileName()
		{
			return Path.Combine( EngineSettings.Instance.LogFolder, ID + ".log" );
		}
	}

	/// <summary>
	/// Commands run before and after a plan.
	/// </summary>
	public class PlanActions
	{
		public BackupActionPre Pre { get; set; }

		public BackupActionPost Post { get; set; }
	}

	/// <summary>
	/// A command run before the plan.
	/// </summary>
	public class BackupActionPre
	{
		public bool Enabled { get; set; }

		public string FullCommandLine { get; set; }

		public bool TerminateOnFailure { get; set; }

		/// <summary>
		/// In seconds.
		/// </summary>
		public int Timeout { get; set; }
	}

	/// <summary>
	/// A command run after the plan.
	/// </summary>
	public class BackupActionPost
	{
		public bool Enabled { get; set; }

		public string FullCommandLine { get; set; }

		public bool RunOnBackupFailure { get; set; }

		/// <summary>
		/// In seconds.
		/// </summary>
		public int Timeout { get; set; }
	}
}
