using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using App.Resources;
using TorbeRo.Base.Encryption;

namespace TorbeRo.Base.StreamImpl
{
	/// <summary>
	/// What the start of a stored file version tells of it.
	/// </summary>
	public class StoredVersionHeader
	{
		private const string Magic = "TBV1";

		public bool IsCompressed { get; set; }

		public bool IsEncrypted { get; set; }

		public DateTime ModifyDateUTC { get; set; }

		public long OriginalSize { get; set; }

		/// <summary>
		/// The path of the file on the computer it was backed up from.
		/// </summary>
		public string SourcePath { get; set; }

		public void Write( Stream target )
		{
			var writer = new BinaryWriter( target, Encoding.UTF8, true );
			writer.Write( Encoding.ASCII.GetBytes( Magic ) );
			writer.Write( (byte)( ( IsCompressed ? 1 : 0 ) | ( IsEncrypted ? 2 : 0 ) ) );
			writer.Write( ModifyDateUTC.Ticks );
			writer.Write( OriginalSize );
			writer.Write( SourcePath ?? string.Empty );
			writer.Flush();
		}

		/// <summary>
		/// The header at the stream's position; null when the stream holds no stored version.
		/// </summary>
		public static StoredVersionHeader Read( Stream input )
		{
			var reader = new BinaryReader( input, Encoding.UTF8, true );
			byte[] magic = reader.ReadBytes( Magic.Length );
			if ( Encoding.ASCII.GetString( magic ) != Magic )
			{
				return null;
			}
			byte flags = reader.ReadByte();
			return new StoredVersionHeader
			{
				IsCompressed = ( flags & 1 ) != 0,
				IsEncrypted = ( flags & 2 ) != 0,
				ModifyDateUTC = new DateTime( reader.ReadInt64(), DateTimeKind.Utc ),
				OriginalSize = reader.ReadInt64(),
				SourcePath = reader.ReadString()
			};
		}
	}

	/// <summary>
	/// The stored form of one file version, as backups write it and restores read it back: a
	/// <see cref="StoredVersionHeader"/> ("TBV1", flags 1 compressed / 2 encrypted, modify time in UTC
	/// ticks, size, source path), then the content: GZip-compressed when flagged; when encrypted, an
	/// <see cref="EncryptedHeader"/> (signature, version 1), the <see cref="HeaderReader"/> fields (key
	/// data is a password check), the IV and the CBC/PKCS7 cipher text, under the key that PBKDF2 gives
	/// for the password and salt, of the algorithm and key size the settings name.
	/// </summary>
	public static class StoredVersion
	{
		private const int SaltSize = 16;
		private const int CheckSize = 32;
		private const int Iterations = 10000;

		/// <summary>
		/// Writes the header and the source's content; encryption null stores it unencrypted.
		/// </summary>
		public static void Write( Stream source, Stream target, StoredVersionHeader header, EncryptionSettings encryption, string password )
		{
			header.IsEncrypted = encryption != null;
			header.Write( target );
			Stream chain = target;
			SymmetricAlgorithm cipher = null;
			if ( encryption != null )
			{
				cipher = CipherFactory.Create( encryption.Algorithm, CipherMode.CBC, PaddingMode.PKCS7 );
				if ( encryption.KeySize > 0 && cipher.ValidKeySize( encryption.KeySize ) )
				{
					cipher.KeySize = encryption.KeySize;
				}
				var keys = new HeaderReader { Algorithm = encryption.Algorithm, KeySize = cipher.KeySize, BlockSize = cipher.BlockSize / 8, Salt = new byte[ SaltSize ] };
				using ( RandomNumberGenerator random = RandomNumberGenerator.Create() )
				{
					random.GetBytes( keys.Salt );
				}
				byte[] key;
				byte[] check;
				DeriveKey( password, keys.Salt, keys.KeySize / 8, out key, out check );
				keys.KeyData = check;
				cipher.Key = key;
				cipher.GenerateIV();
				new EncryptedHeader { Version = 1 }.Write( target, Localization.StringTable.HeaderSignature() );
				keys.Write( target );
				target.Write( cipher.IV, 0, cipher.IV.Length );
				chain = new CryptoStream( target, cipher.CreateEncryptor(), CryptoStreamMode.Write, true );
			}
			Stream outer = header.IsCompressed ? new GZipStream( chain, CompressionMode.Compress, true ) : chain;
			source.CopyTo( outer );
			if ( outer != chain )
			{
				outer.Dispose();
			}
			if ( chain != target )
			{
				chain.Dispose();
				cipher.Dispose();
			}
		}

		/// <summary>
		/// The content of the stored version, decrypted with the password and decompressed; reading
		/// the returned stream reads the stored one, and closing it closes that too. Throws an
		/// <see cref="InvalidKeyException"/> when the password does not open it; when it throws, the
		/// stored stream is closed.
		/// </summary>
		public static Stream OpenContent( Stream stored, string password, out StoredVersionHeader header )
		{
			try
			{
				header = StoredVersionHeader.Read( stored );
				if ( header == null )
				{
					throw new InvalidDataException( "The stored object is not a file version." );
				}
				Stream chain = stored;
				if ( header.IsEncrypted )
				{
					byte[] headerBytes;
					EncryptedHeader encrypted = EncryptedHeader.Read( stored, Localization.StringTable.HeaderSignature(), out headerBytes );
					if ( encrypted == null || encrypted.Version != 1 )
					{
						throw new InvalidDataException( "The encryption header of the stored version is damaged." );
					}
					HeaderReader keys = HeaderReader.Read( stored, encrypted );
					SymmetricAlgorithm cipher = CipherFactory.Create( keys.Algorithm, CipherMode.CBC, PaddingMode.PKCS7 );
					cipher.KeySize = keys.KeySize;
					byte[] key;
					byte[] check;
					DeriveKey( password ?? string.Empty, keys.Salt, keys.KeySize / 8, out key, out check );
					if ( !StructuralEqual( check, keys.KeyData ) )
					{
						throw new InvalidKeyException( "The password does not open the encrypted file." );
					}
					byte[] iv = new byte[ cipher.BlockSize / 8 ];
					JsonReader.ReadFully( stored, iv, 0, iv.Length );
					chain = new CryptoStream( stored, cipher.CreateDecryptor( key, iv ), CryptoStreamMode.Read );
				}
				return header.IsCompressed ? new GZipStream( chain, CompressionMode.Decompress ) : chain;
			}
			catch
			{
				stored.Dispose();
				throw;
			}
		}

		private static void DeriveKey( string password, byte[] salt, int keyBytes, out byte[] key, out byte[] check )
		{
			using ( var derive = new Rfc2898DeriveBytes( password, salt, Iterations ) )
			{
				key = derive.GetBytes( keyBytes );
				check = derive.GetBytes( CheckSize );
			}
		}

		private static bool StructuralEqual( byte[] first, byte[] second )
		{
			if ( second == null || first.Length != second.Length )
			{
				return false;
			}
			int difference = 0;
			for ( int i = 0; i < first.Length; i++ )
			{
				difference |= first[ i ] ^ second[ i ];
			}
			return difference == 0;
		}
	}
}
