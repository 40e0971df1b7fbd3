namespace TorbeRo.Base
{
	/// <summary>
	/// The storage services an account can use; s3 is the managed backup service's own storage.
	/// </summary>
	public enum CloudType
	{
		s3,
		AmazonS3,
		AmazonS3Managed,
		Glacier,
		GlacierChinese,
		FileSystem,
		Azure,
		Google,
		Backblaze,
		Minio,
		Scality,
		S3Compatible,
		IDCFrontier,
		Dunkel,
		Wasabi,
		Tiscali,
		HostEurope,
		DreamObjects,
		Seeweb,
		Connectria,
		Walrus,
		GreenQloud,
		OpenStack,
		Rackspace,
		Clodo,
		HPCloud,
		HPHelion
	}
}
