using System;
using System.Xml.Serialization;
using TorbeRo.Base;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// A storage account: where backups are written. Each storage type derives from it.
	/// </summary>
	[XmlInclude( typeof( SGConnection ) )]
	public abstract class BaseConnection
	{
		protected BaseConnection()
		{
			ID = Guid.NewGuid();
		}

		public Guid ID { get; set; }

		public string DisplayName { get; set; }

		public bool UseSSL { get; set; }

		public string BackupPath { get; set; }

		public abstract CloudType Type { get; }

		public virtual ConnectionSettings GetSettings()
		{
			return new ConnectionSettings { CloudType = Type };
		}
	}

	/// <summary>
	/// What the engine needs to know of an account's storage service.
	/// </summary>
	public class ConnectionSettings
	{
		public CloudType CloudType { get; set; }
	}

	/// <summary>
	/// An account of the managed backup service's storage.
	/// </summary>
	public class SGConnection : BaseConnection
	{
		public string SGLogin { get; set; }

		public string SGPassword { get; set; }

		public override CloudType Type { get { return CloudType.s3; } }
	}
}
