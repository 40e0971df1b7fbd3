using System;
using System.IO;
using System.Xml.Serialization;
using TorbeRo.Backup.Engine.Status.Error;

namespace TorbeRo.Backup.Engine.Status
{
	/// <summary>
	/// The state of a plan's run. A run saves it next to the plan's file (see PlanManager).
	/// </summary>
	public class PlanStatus : CopyStatus
	{
		private static readonly XmlSerializer Serializer = new XmlSerializer( typeof( PlanStatus ) );

		public PlanStatus()
		{
		}

		public PlanStatus( Guid planId )
		{
			PlanID = planId;
		}

		public Guid PlanID { get; set; }

		public ExecutionStatus Mode { get; set; }

		public string Description { get; set; }

		/// <summary>
		/// What made the run fail; null when nothing did.
		/// </summary>
		public BaseError Error { get; set; }

		[XmlIgnore]
		public bool IsRunning
		{
			get { return Mode == ExecutionStatus.Running; }
		}

		[XmlIgnore]
		public string LastRunResult
		{
			get { return Mode.ToString(); }
		}

		/// <summary>
		/// Sets the mode and saves the status, whatever it held before.
		/// </summary>
		public void SaveAlways( ExecutionStatus mode )
		{
			Mode = mode;
			Directory.CreateDirectory( PlanManager.PlansFolder );
			using ( var stream = File.Create( GetFileName( PlanID ) ) )
				Serializer.Serialize( stream, this );
		}

		/// <summary>
		/// The saved status of the plan; null when it has none.
		/// </summary>
		public static PlanStatus Load( Guid planId )
		{
			if ( !File.Exists( GetFileName( planId ) ) )
				return null;
			using ( var stream = File.OpenRead( GetFileName( planId ) ) )
				return (PlanStatus)Serializer.Deserialize( stream );
		}

		public static string GetFileName( Guid planId )
		{
			return Path.Combine( PlanManager.PlansFolder, planId + ".status.xml" );
		}
	}

	public enum ExecutionStatus
	{
		Idle,
		Running,
		Failed
	}

	/// <summary>
	/// A status that is only a text, as sent to the remote management service.
	/// </summary>
	public class SimpleStatus
	{
		public string Description { get; set; }
	}

	/// <summary>
	/// The new status of a plan whose status changed.
	/// </summary>
	public class PlanStatusEventArgs : EventArgs
	{
		private readonly PlanStatus status;

		public PlanStatusEventArgs( PlanStatus status )
		{
			this.status = status;
		}

		public PlanStatus GetStatus()
		{
			return status;
		}
	}
}
