using System;
using System.Security.Cryptography;
using System.Text;

namespace TorbeRo.Client.Options
{
	/// <summary>
	/// Encryption of settings text with a password (the master password among them).
	/// </summary>
	public static class Settings
	{
		internal const int SaltSize = 16;
		internal const int MacSize = 32;
		private const int Iterations = 10000;

		/// <summary>
		/// The key that the program and the managed backup service share for what the service
		/// encrypts for the program (the account lists it exports, their accounts' secrets).
		/// </summary>
		internal const string ServiceKey = "TorbeRo.Backup managed service exchange";

		/// <summary>
		/// The text encrypted with AES under a key derived from the password, with a salt, an IV and
		/// a MAC that <see cref="JsonReader.DecryptByPassword"/> checks, as Base64.
		/// </summary>
		public static string Encrypt( string text, string password )
		{
			byte[] salt = new byte[ SaltSize ];
			using ( RandomNumberGenerator random = RandomNumberGenerator.Create() )
			{
				random.GetBytes( salt );
			}
			byte[] key;
			byte[] macKey;
			DeriveKeys( password, salt, out key, out macKey );
			using ( Aes aes = Aes.Create() )
			{
				aes.Key = key;
				aes.GenerateIV();
				byte[] plain = Encoding.UTF8.GetBytes( text );
				byte[] cipher;
				using ( ICryptoTransform encryptor = aes.CreateEncryptor() )
				{
					cipher = encryptor.TransformFinalBlock( plain, 0, plain.Length );
				}
				byte[] data = new byte[ SaltSize + aes.IV.Length + cipher.Length + MacSize ];
				Buffer.BlockCopy( salt, 0, data, 0, SaltSize );
				Buffer.BlockCopy( aes.IV, 0, data, SaltSize, aes.IV.Length );
				Buffer.BlockCopy( cipher, 0, data, SaltSize + aes.IV.Length, cipher.Length );
				using ( HMACSHA256 hmac = new HMACSHA256( macKey ) )
				{
					Buffer.BlockCopy( hmac.ComputeHash( data, 0, data.Length - MacSize ), 0, data, data.Length - MacSize, MacSize );
				}
				return Convert.ToBase64String( data );
			}
		}

		/// <summary>
		/// Decrypts what the managed backup service encrypted under the key they share (an account
		/// list, an account's secret); empty text stays as it is.
		/// </summary>
		public static string Decrypt( string text )
		{
			return string.IsNullOrEmpty( text ) ? text : JsonReader.DecryptByPassword( text, ServiceKey );
		}

		/// <summary>
		/// The AES key and the MAC key that the password and salt give.
		/// </summary>
		internal static void DeriveKeys( string password, byte[] salt, out byte[] key, out byte[] macKey )
		{
			using ( Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes( password, salt, Iterations ) )
			{
				key = derive.GetBytes( 32 );
				macKey = derive.GetBytes( MacSize );
			}
		}
	}
}
