using System;
using System.IO;
using System.Text;

namespace TorbeRo.Base.Encryption
{
	/// <summary>
	/// The header at the start of an encrypted file: its signature (UTF-8) and format version (Int32).
	/// </summary>
	public class EncryptedHeader
	{
		public int Version { get; set; }

		public void Write( Stream target, string signature )
		{
			var writer = new BinaryWriter( target, Encoding.UTF8, true );
			writer.Write( Encoding.UTF8.GetBytes( signature ) );
			writer.Write( Version );
			writer.Flush();
		}

		/// <summary>
		/// Reads the header at the stream's position, past a stored version's header that comes first
		/// (as in the files the engine stores); null when the signature does not match. headerBytes
		/// receives the bytes read.
		/// </summary>
		public static EncryptedHeader Read( Stream input, string signature, out byte[] headerBytes )
		{
			if ( input.CanSeek )
			{
				long start = input.Position;
				if ( TorbeRo.Base.StreamImpl.StoredVersionHeader.Read( input ) == null )
				{
					input.Position = start;
				}
			}
			byte[] expected = Encoding.UTF8.GetBytes( signature );
			headerBytes = new BinaryReader( input, Encoding.UTF8, true ).ReadBytes( expected.Length + 4 );
			for ( int i = 0; i < expected.Length; i++ )
			{
				if ( i >= headerBytes.Length || headerBytes[ i ] != expected[ i ] )
				{
					return null;
				}
			}
			if ( headerBytes.Length < expected.Length + 4 )
			{
				return null;
			}
			return new EncryptedHeader { Version = BitConverter.ToInt32( headerBytes, expected.Length ) };
		}
	}

	/// <summary>
	/// The encryption parameters that follow an <see cref="EncryptedHeader"/> of version 1: algorithm,
	/// key size, block size (Int32 each), key data and salt (Int32 length and bytes each).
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

		public void Write( Stream target )
		{
			var writer = new BinaryWriter( target, Encoding.UTF8, true );
			writer.Write( (int)Algorithm );
			writer.Write( KeySize );
			writer.Write( BlockSize );
			writer.Write( KeyData.Length );
			writer.Write( KeyData );
			writer.Write( Salt.Length );
			writer.Write( Salt );
			writer.Flush();
		}

		/// <summary>
		/// Reads the parameters at the stream's position, which must follow the header.
		/// </summary>
		public static HeaderReader Read( Stream input, EncryptedHeader header )
		{
			var reader = new BinaryReader( input, Encoding.UTF8, true );
			var result = new HeaderReader
			{
				Algorithm = (EncryptionAlgorithm)reader.ReadInt32(),
				KeySize = reader.ReadInt32(),
				BlockSize = reader.ReadInt32()
			};
			result.KeyData = ReadBlock( reader );
			result.Salt = ReadBlock( reader );
			return result;
		}

		private static byte[] ReadBlock( BinaryReader reader )
		{
			int length = reader.ReadInt32();
			if ( length < 0 || length > 1024 )
			{
				throw new InvalidDataException( "The encryption header is damaged." );
			}
			byte[] block = reader.ReadBytes( length );
			if ( block.Length != length )
			{
				throw new EndOfStreamException();
			}
			return block;
		}
	}
}
