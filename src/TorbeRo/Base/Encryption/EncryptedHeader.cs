using System;
using System.IO;

namespace TorbeRo.Base.Encryption
{
	/// <summary>
	/// The header at the start of an encrypted file: its signature and format version.
	/// </summary>
	public class EncryptedHeader
	{
		public int Version { get; set; }

		/// <summary>
		/// Reads the header at the stream's position; null when the signature does not match.
		/// headerBytes receives the bytes read.
		/// </summary>
		public static EncryptedHeader Read( Stream input, string signature, out byte[] headerBytes )
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// The encryption parameters that follow an <see cref="EncryptedHeader"/> of version 1.
	/// </summary>
	public class HeaderReader
	{
		public EncryptionAlgorithm Algorithm { get; set; }

		/// <summary>
		/// In bits.
		/// </summary>
		public int KeySize { get; set; }

		/// <summary>
		/// The size of the encrypted blocks in bytes.
		/// </summary>
		public int BlockSize { get; set; }

		public byte[] KeyData { get; set; }

		public byte[] Salt { get; set; }

		/// <summary>
		/// Reads the parameters at the stream's position, which must follow the header.
		/// </summary>
		public static HeaderReader Read( Stream input, EncryptedHeader header )
		{
			throw new NotImplementedException();
		}
	}
}
