namespace TorbeRo.Backup.DiskImage.data
{
	/// <summary>
	/// How one volume is backed up.
	/// </summary>
	public class VolumeInfoBackupOptions
	{
		/// <summary>
		/// Read the volume from a shadow copy.
		/// </summary>
		public bool UseVss { get; set; }

		/// <summary>
		/// Back up a BitLocker volume encrypted, as it is on disk.
		/// </summary>
		public bool KeepBitLocker { get; set; }

		/// <summary>
		/// Files left out of the image.
		/// </summary>
		public ExcludeRule[] ExcludeRules { get; set; }

		/// <summary>
		/// Leaves out the files in Folder whose names match Mask.
		/// </summary>
		public class ExcludeRule
		{
			public string Folder { get; set; }

			public string Mask { get; set; }
		}
	}
}
