using System;
using System.Linq;
using System.Xml.Serialization;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Base.Encryption;
using TorbeRo.Base.Schedule;
using TorbeRo.S3Client.S3;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// A plan that backs something up: how the data is stored and how long versions are kept.
	/// </summary>
	public abstract class BaseBackupPlan : BasePlan
	{
		protected BaseBackupPlan()
		{
			ForceFullSchedule = new ScheduleSettings();
			StorageClass = StorageClass.STANDARD;
		}

		public EncryptionAlgorithm EncryptionAlgorithm { get; set; }

		public int EncryptionKeySize { get; set; }

		public bool UseServerSideEncryption { get; set; }

		public StorageClass StorageClass { get; set; }

		public bool UseCompression { get; set; }

		public bool UseDifferentialUpload { get; set; }

		public bool UseRansomwareDetection { get; set; }

		/// <summary>
		/// How long versions are kept; TimeSpan.MaxValue keeps them for ever.
		/// </summary>
		[XmlIgnore]
		public TimeSpan RetentionTime { get; set; }

		[XmlElement( "RetentionTime" )]
		public long RetentionTimeTicks
		{
			get { return RetentionTime.Ticks; }
			set { RetentionTime = new TimeSpan( value ); }
		}

		/// <summary>
		/// How long deleted files are kept; TimeSpan.MaxValue keeps them for ever.
		/// </summary>
		[XmlIgnore]
		public TimeSpan RetentionDelay { get; set; }

		[XmlElement( "RetentionDelay" )]
		public long RetentionDelayTicks
		{
			get { return RetentionDelay.Ticks; }
			set { RetentionDelay = new TimeSpan( value ); }
		}

		public bool RetentionDeleteLastVersion { get; set; }

		public int RetentionNumberOfVersions { get; set; }

		public bool RetentionUseDefaultSettings { get; set; }

		/// <summary>
		/// The volume shadow copy provider used to read open files.
		/// </summary>
		public Guid VSSProviderID { get; set; }

		public bool UseFullSchedule { get; set; }

		public ScheduleSettings ForceFullSchedule { get; set; }

		/// <summary>
		/// The account of a hybrid backup (local and cloud copy); Guid.Empty for a single storage.
		/// </summary>
		public Guid HybridID { get; set; }

		public BaseConnection GetActualHybridConnection()
		{
			return EngineSettings.Instance.Accounts.FirstOrDefault( account => account.ID == HybridID );
		}
	}
}
