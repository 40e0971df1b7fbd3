using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// A disk as the disk provider reports it and as plans and disk-image backups keep it.
	/// </summary>
	public class DiskInfoCommunication
	{
		public Guid DiskId { get; set; }

		public uint? DiskNumber { get; set; }

		public string Model { get; set; }

		public string DriveType { get; set; }

		public long Capacity { get; set; }

		/// <summary>
		/// Cylinders, heads and sectors as text.
		/// </summary>
		public string Geometry { get; set; }

		public PartitionTableType PartitionTableType { get; set; }

		/// <summary>
		/// Whether the disk takes part in a backup or restore.
		/// </summary>
		public bool Enabled { get; set; }

		public List<VolumeInfoCommunication> Volumes { get; set; } = new List<VolumeInfoCommunication>();

		[XmlIgnore]
		public string CapacityString
		{
			get { return ByteSize.Format(Capacity); }
		}

		public override string ToString()
		{
			return "Disk " + DiskNumber + " " + Model;
		}
	}
}
