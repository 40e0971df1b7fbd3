// Stand-in for the machine's physical disks opened as devices. Later it presents the disk-image
// files of a folder as the machine's disks.
using System;
using System.Collections.Generic;
using System.IO;
using DiscUtils;
using DiscUtils.Streams;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// The disks of this machine and the disk formats the image code handles.
	/// </summary>
	public static class DiskCatalog
	{
		/// <summary>
		/// Every disk of this machine, opened for reading.
		/// </summary>
		public static List<DiskSource> E()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Every disk of this machine with its volume layout.
		/// </summary>
		public static List<DiskImageInfo> d()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The virtual-disk file formats that can be opened.
		/// </summary>
		public static IEnumerable<string> a()
		{
			return VirtualDisk.SupportedDiskFormats;
		}

		/// <summary>
		/// The virtual-disk types that can be opened.
		/// </summary>
		public static IEnumerable<string> A()
		{
			return VirtualDisk.SupportedDiskTypes;
		}

		/// <summary>
		/// The MBR partition types whose volumes can be backed up.
		/// </summary>
		public static IEnumerable<uint> C()
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// A physical disk of this machine, read as a virtual disk.
	/// </summary>
	public class DiskSource : VirtualDisk
	{
		private readonly VirtualDisk disk;
		private readonly string name;

		public DiskSource(VirtualDisk disk, string name)
		{
			this.disk = disk;
			this.name = name;
		}

		public override bool CanWrite
		{
			get { return disk.CanWrite; }
		}

		public override long Capacity
		{
			get { return disk.Capacity; }
		}

		public override SparseStream Content
		{
			get { return disk.Content; }
		}

		public override VirtualDiskClass DiskClass
		{
			get { return disk.DiskClass; }
		}

		public override VirtualDiskTypeInfo DiskTypeInfo
		{
			get { return disk.DiskTypeInfo; }
		}

		public override Geometry? Geometry
		{
			get { return disk.Geometry; }
		}

		public override IEnumerable<VirtualDiskLayer> Layers
		{
			get { return disk.Layers; }
		}

		/// <summary>
		/// The disk's device name.
		/// </summary>
		public string a()
		{
			return name;
		}

		/// <summary>
		/// The first count sectors of the disk.
		/// </summary>
		public byte[] GetNthStartSectors(int count)
		{
			byte[] buffer = new byte[count * SectorSize];
			Content.Position = 0;
			int read = 0;
			int chunk;
			while (read < buffer.Length && (chunk = Content.Read(buffer, read, buffer.Length - read)) > 0)
			{
				read += chunk;
			}
			return buffer;
		}

		public override VirtualDisk CreateDifferencingDisk(DiscFileSystem fileSystem, string path)
		{
			return disk.CreateDifferencingDisk(fileSystem, path);
		}

		public override VirtualDisk CreateDifferencingDisk(string path, bool useAsync)
		{
			return disk.CreateDifferencingDisk(path, useAsync);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				disk.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
