namespace TorbeRo.S3Client.S3
{
	/// <summary>
	/// The Amazon S3 storage class objects are written with. The zero value stands for none given.
	/// </summary>
	public enum StorageClass
	{
		None,
		STANDARD,
		REDUCED_REDUNDANCY,
		STANDARD_IA,
		ONEZONE_IA,
		INTELLIGENT_TIERING,
		GLACIER,
		DEEP_ARCHIVE,
		Standard = STANDARD,
		ReducedRedundancy = REDUCED_REDUNDANCY,
		StandardInfrequentAccess = STANDARD_IA
	}
}
