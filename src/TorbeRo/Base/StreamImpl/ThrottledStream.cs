using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TorbeRo.Base.StreamImpl
{
	/// <summary>
	/// A stream read no faster than a number of bytes a second: each read waits until the bytes read
	/// so far are due at that speed, counted from the first read. Closing it closes the stream read.
	/// </summary>
	public class ThrottledStream : Stream
	{
		private readonly Stream inner;
		private readonly long bytesPerSecond;
		private readonly Stopwatch watch = new Stopwatch();
		private long bytesRead;

		public ThrottledStream( Stream inner, long bytesPerSecond )
		{
			this.inner = inner;
			this.bytesPerSecond = bytesPerSecond;
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			watch.Start();
			int read = inner.Read( buffer, offset, (int)Math.Min( count, bytesPerSecond ) );
			bytesRead += read;
			TimeSpan wait = TimeSpan.FromSeconds( (double)bytesRead / bytesPerSecond ) - watch.Elapsed;
			if ( wait > TimeSpan.Zero )
			{
				Thread.Sleep( wait );
			}
			return read;
		}

		public override bool CanRead { get { return inner.CanRead; } }

		public override bool CanSeek { get { return inner.CanSeek; } }

		public override bool CanWrite { get { return false; } }

		public override long Length { get { return inner.Length; } }

		public override long Position { get { return inner.Position; } set { inner.Position = value; } }

		public override void Flush() { }

		public override long Seek( long offset, SeekOrigin origin ) { return inner.Seek( offset, origin ); }

		public override void SetLength( long value ) { throw new NotSupportedException(); }

		public override void Write( byte[] buffer, int offset, int count ) { throw new NotSupportedException(); }

		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				inner.Dispose();
			}
			base.Dispose( disposing );
		}
	}
}
