using System;
using DiscUtils.Streams;

namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// A volume stream read through the image file at a path.
	/// </summary>
	public class ImageStreamWrapper : WrappingStream
	{
		public ImageStreamWrapper(string imagePath, SparseStream volume)
			: base(volume, Ownership.None)
		{
			throw new NotImplementedException();
		}
	}
}
