// Stand-in for the machine's physical disks opened as devices: the disk-image files (raw .img or
// .vhd, as DiscUtils opens them) in the folder EngineSettings.DiskImageFolder names (default: the
// data folder's Disks folder) are the machine's disks, numbered in the order of their file names;
// writing a disk writes its file.
// Like the operating system, it gives a disk whose MBR has no signature one (from its file name)
// without writing it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DiscUtils;
using DiscUtils.Streams;
using TorbeRo.Backup.DiskImage;
using TorbeRo.Backup.Engine;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// The disks of this machine and the disk formats the image code handles.
	/// </summary>
	public static class DiskCatalog
	{
		/// <summary>
		/// The folder whose disk-image files are this machine's disks.
		/// </summary>
		public static string Folder
		{
			get
			{
				string folder = EngineSettings.Instance.DiskImageFolder;
				return string.IsNullOrEmpty( folder ) ? Path.Combine( EngineSettings.DefaultSettingsFolder, "Disks" ) : folder;
			}
		}

		/// <summary>
		/// Every disk of this machine, opened for reading.
		/// </summary>
		public static List<DiskSource> OpenDisks()
		{
			DiscUtilsSetup.Register();
			if ( !Directory.Exists( Folder ) )
			{
				return new List<DiskSource>();
			}
			var formats = new HashSet<string>( GetSupportedDiskFormats(), StringComparer.OrdinalIgnoreCase );
			return Directory.GetFiles( Folder )
				.Where( file => formats.Contains( Path.GetExtension( file ).TrimStart( '.' ) ) )
				.OrderBy( file => file, StringComparer.Ordinal )
				.Select( file => new DiskSource( VirtualDisk.OpenDisk( file, FileAccess.Read ), file ) )
				.ToList();
		}

		/// <summary>
		/// Every disk of this machine with its volume layout; the extents carry the disk numbers.
		/// </summary>
		public static List<DiskImageInfo> ReadDiskLayouts()
		{
			var disks = new List<DiskImageInfo>();
			foreach ( DiskSource source in OpenDisks() )
			{
				DiskImageInfo disk = DiskImageReader.ReadDisk( source );
				foreach ( Extent extent in disk.GetVolumes().SelectMany( volume => volume.Extent ) )
				{
					extent.DiskNumber = (uint)disks.Count;
				}
				disks.Add( disk );
			}
			return disks;
		}

		/// <summary>
		/// Opens the disk with the id for writing; null when this machine has no such disk.
		/// </summary>
		public static VirtualDisk OpenForWriting( Guid diskId )
		{
			List<DiskImageInfo> disks = ReadDiskLayouts();
			DiskImageInfo disk = disks.FirstOrDefault( candidate => candidate.GetDiskId() == diskId );
			string file = disk == null ? null : ( (DiskSource)disk.Source ).GetFilePath();
			disks.ForEach( candidate => candidate.Source.Dispose() );
			return file == null ? null : VirtualDisk.OpenDisk( file, FileAccess.ReadWrite );
		}

		/// <summary>
		/// The virtual-disk file formats that can be opened.
		/// </summary>
		public static IEnumerable<string> GetSupportedDiskFormats()
		{
			DiscUtilsSetup.Register();
			return VirtualDisk.SupportedDiskFormats;
		}

		/// <summary>
		/// The virtual-disk types that can be opened.
		/// </summary>
		public static IEnumerable<string> GetSupportedDiskTypes()
		{
			DiscUtilsSetup.Register();
			return VirtualDisk.SupportedDiskTypes;
		}

		/// <summary>
		/// The MBR partition types whose volumes can be backed up.
		/// </summary>
		public static IEnumerable<uint> GetSupportedBiosTypes()
		{
			return DiskImageReader.SupportedBiosTypes;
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
		/// The MBR signature, or for a disk that has none, one made from its file name.
		/// </summary>
		public override int Signature
		{
			get
			{
				int signature = disk.Signature;
				if ( signature != 0 )
				{
					return signature;
				}
				using ( MD5 md5 = MD5.Create() )
				{
					return BitConverter.ToInt32( md5.ComputeHash( Encoding.UTF8.GetBytes( Path.GetFileName( name ) ) ), 0 ) | 1;
				}
			}
			set { disk.Signature = value; }
		}

		/// <summary>
		/// The disk's device name: its image file.
		/// </summary>
		public string GetFilePath()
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
