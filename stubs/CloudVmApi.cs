// Stand-in for the compute APIs of Amazon EC2, Azure and Google Compute Engine that disk images are
// restored to as machines: an Amazon S3, Azure or Google account reaches its cloud's compute API
// through the cloud storage stand-in (CloudStorage). A restored machine is a folder, named for the
// restore, in the account's bucket (or the container named): the restored disks go there as VHD
// image files, and machine.xml records the machine's settings as the restore gave them.
using System;
using System.IO;
using System.Xml.Serialization;
using TorbeRo.Base;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	public static class CloudVmApi
	{
		/// <summary>
		/// The image file format the compute APIs take disks in.
		/// </summary>
		public const string DiskFormat = "VHD";

		/// <summary>
		/// Fails unless the account is of a cloud that restores machines and its bucket (or the
		/// container, when one is named) exists; returns that bucket.
		/// </summary>
		public static string Check( BaseConnection account, string container )
		{
			if ( account.Type != CloudType.AmazonS3 && account.Type != CloudType.Azure && account.Type != CloudType.Google )
				throw new NotSupportedException( "The account " + account.DisplayName + " is not one machines are restored to." );
			string bucket = string.IsNullOrEmpty( container ) ? account.Bucket : container;
			if ( !CloudStorage.BucketExists( bucket ) )
				throw new InvalidOperationException( string.Format( "The bucket '{0}' does not exist.", bucket ) );
			return bucket;
		}

		/// <summary>
		/// Makes the machine's folder with the record of its settings; the restore puts the machine's
		/// disks into the folder it returns.
		/// </summary>
		public static string CreateMachine( BaseConnection account, string container, string name, object settings )
		{
			string folder = Path.Combine( CloudStorage.Root, Check( account, container ), name );
			Directory.CreateDirectory( folder );
			using ( Stream record = File.Create( Path.Combine( folder, "machine.xml" ) ) )
				new XmlSerializer( settings.GetType() ).Serialize( record, settings );
			return folder;
		}
	}
}
