using System;
using System.Xml.Serialization;

namespace TorbeRo.Backup.Engine.Status
{
	/// <summary>
	/// The counts and figures of a run that copies files: an upload, a restore or a plan copy.
	/// </summary>
	public class CopyStatus
	{
		public int UploadedFileCount { get; set; }

		public int FailedFileCount { get; set; }

		/// <summary>
		/// Files left alone because they already existed at the destination.
		/// </summary>
		public int ExistingFilesSkipCount { get; set; }

		/// <summary>
		/// Bytes transferred.
		/// </summary>
		public long DataSize { get; set; }

		/// <summary>
		/// Bytes per second.
		/// </summary>
		public long Speed { get; set; }

		[XmlIgnore]
		public TimeSpan ElapsedTime { get; set; }

		/// <summary>
		/// <see cref="ElapsedTime"/> in the form it is saved in.
		/// </summary>
		public long ElapsedTicks
		{
			get { return ElapsedTime.Ticks; }
			set { ElapsedTime = new TimeSpan( value ); }
		}
	}
}
