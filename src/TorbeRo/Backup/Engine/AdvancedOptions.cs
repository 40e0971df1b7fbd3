namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Engine options that a command switches for one run; kept in memory only.
	/// </summary>
	public class AdvancedOptions
	{
		public static AdvancedOptions Instance { get; } = new AdvancedOptions();

		/// <summary>
		/// Whether stored objects are read as they are, without being decompressed or decrypted.
		/// </summary>
		public bool DoNotDecompressDecrypt { get; set; }

		/// <summary>
		/// The password that opens the encrypted backups being read.
		/// </summary>
		public string DecryptionPassword { get; set; }
	}
}
