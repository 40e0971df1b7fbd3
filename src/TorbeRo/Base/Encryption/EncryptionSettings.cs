namespace TorbeRo.Base.Encryption
{
	/// <summary>
	/// The algorithm and key size data is encrypted with.
	/// </summary>
	public class EncryptionSettings
	{
		public EncryptionAlgorithm Algorithm { get; set; }

		/// <summary>
		/// In bits.
		/// </summary>
		public int KeySize { get; set; }
	}
}
