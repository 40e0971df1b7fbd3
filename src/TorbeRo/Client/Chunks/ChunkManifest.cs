using System;
using TorbeRo.Base.Encryption;

namespace TorbeRo.Client.Chunks
{
	/// <summary>
	/// The header text that describes how a stored file's chunks are encrypted.
	/// </summary>
	public static class ChunkManifest
	{
		/// <summary>
		/// The header text for data encrypted with the given key data, settings, IV and salt, starting
		/// at the offset, in blocks of the given size.
		/// </summary>
		public static string CreateHeaderString( byte[] keyData, EncryptionSettings settings, byte[] iv, byte[] salt, long offset, int blockSize )
		{
			throw new NotImplementedException();
		}
	}
}
