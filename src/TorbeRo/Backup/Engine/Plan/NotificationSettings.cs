using System.Xml.Serialization;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// When a plan sends an e-mail about its run.
	/// </summary>
	public class NotificationSettings
	{
		public bool SendNotification { get; set; }

		public bool OnlyOnFailure { get; set; }

		public string Subject { get; set; }

		[XmlIgnore]
		public string SubjectString
		{
			get { return Subject; }
			set { Subject = value; }
		}

		public bool GenerateReport { get; set; }
	}

	/// <summary>
	/// When a plan writes its result to the Windows event log.
	/// </summary>
	public class WindowsEventLogNotificationSettings
	{
		public bool SendNotification { get; set; }

		public bool OnlyOnFailure { get; set; }
	}
}
