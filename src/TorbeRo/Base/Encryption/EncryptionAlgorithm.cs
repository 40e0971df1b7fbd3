/*
 * Cipher choices; CipherFactory builds a cipher for each except None.
 */
namespace TorbeRo.Base.Encryption
{
	public enum EncryptionAlgorithm
	{
		None,
		AES128,
		AES256,
		TripleDES
	}
}
