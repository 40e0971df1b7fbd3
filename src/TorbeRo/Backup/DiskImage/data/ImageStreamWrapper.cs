using System.IO;
using DiscUtils.Streams;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// A volume stream read through the image file at a path: the volume's stored extents are first
	/// copied into that file (created anew, as long as the volume), then the file is read.
	/// </summary>
	public class ImageStreamWrapper : WrappingStream
	{
		public ImageStreamWrapper(string imagePath, SparseStream volume)
			: base(CopyToFile(imagePath, volume), Ownership.Dispose)
		{
		}

		private static SparseStream CopyToFile(string imagePath, SparseStream volume)
		{
			var file = new FileStream(imagePath, FileMode.Create, FileAccess.ReadWrite);
			file.SetLength(volume.Length);
			byte[] buffer = new byte[1024 * 1024];
			foreach (StreamExtent extent in volume.Extents)
			{
				volume.Position = extent.Start;
				file.Position = extent.Start;
				long left = extent.Length;
				while (left > 0)
				{
					int read = volume.Read(buffer, 0, (int)System.Math.Min(buffer.Length, left));
					if (read == 0)
					{
						break;
					}
					file.Write(buffer, 0, read);
					left -= read;
				}
			}
			file.Flush();
			return SparseStream.FromStream(file, Ownership.Dispose);
		}
	}
}
