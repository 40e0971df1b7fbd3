/*
 * Turns an EncryptionAlgorithm into a configured .NET symmetric cipher with the caller's mode and
 * padding; None and unlisted values throw NotSupportedException.
 */
using System;
using System.Security.Cryptography;

namespace TorbeRo.Base.Encryption
{
	/// <summary>
	/// Makes the .NET cipher of an encryption algorithm.
	/// </summary>
	public static class CipherFactory
	{
		public static SymmetricAlgorithm Create( EncryptionAlgorithm algorithm, CipherMode mode, PaddingMode padding )
		{
			SymmetricAlgorithm cipher;
			switch ( algorithm )
			{
				case EncryptionAlgorithm.AES128:
					// Both AES entries share one cipher type and differ only in key size.
					cipher = Aes.Create();
					cipher.KeySize = 128;
					break;
				case EncryptionAlgorithm.AES256:
					cipher = Aes.Create();
					cipher.KeySize = 256;
					break;
				case EncryptionAlgorithm.TripleDES:
					// TripleDES keeps the key size its Create gives.
					cipher = TripleDES.Create();
					break;
				default:
					throw new NotSupportedException( "No cipher for " + algorithm + "." );
			}
			cipher.Mode = mode;
			cipher.Padding = padding;
			return cipher;
		}
	}
}
