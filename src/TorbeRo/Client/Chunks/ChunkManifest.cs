using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using TorbeRo.Base.Encryption;

namespace TorbeRo.Client.Chunks
{
	/// <summary>
	/// The header text that describes how a stored file's chunks are encrypted.
	/// </summary>
	public static class ChunkManifest
	{
		/// <summary>
		/// The header text for data encrypted with the given key data, settings, IV and salt, starting
		/// at the offset, in blocks of the given size: a JSON object of those fields (byte arrays in
		/// Base64), which <see cref="JsonReader.Deserialize{T}"/> reads back as a <see cref="ChunkHeader"/>.
		/// </summary>
		public static string CreateHeaderString( byte[] keyData, EncryptionSettings settings, byte[] iv, byte[] salt, long offset, int blockSize )
		{
			var header = new ChunkHeader
			{
				Algorithm = settings.Algorithm.ToString(),
				KeySize = settings.KeySize,
				KeyData = Convert.ToBase64String( keyData ),
				IV = Convert.ToBase64String( iv ),
				Salt = Convert.ToBase64String( salt ),
				Offset = offset,
				BlockSize = blockSize
			};
			using ( var text = new MemoryStream() )
			{
				new DataContractJsonSerializer( typeof( ChunkHeader ) ).WriteObject( text, header );
				return Encoding.UTF8.GetString( text.ToArray() );
			}
		}
	}

	/// <summary>
	/// The fields of a header text.
	/// </summary>
	[DataContract]
	public class ChunkHeader
	{
		[DataMember]
		public string Algorithm { get; set; }

		/// <summary>
		/// In bits.
		/// </summary>
		[DataMember]
		public int KeySize { get; set; }

		/// <summary>
		/// The password check of the encrypted data (see <see cref="HeaderReader.KeyData"/>).
		/// </summary>
		[DataMember]
		public string KeyData { get; set; }

		[DataMember]
		public string IV { get; set; }

		[DataMember]
		public string Salt { get; set; }

		/// <summary>
		/// Where in the data file the encrypted data starts.
		/// </summary>
		[DataMember]
		public long Offset { get; set; }

		/// <summary>
		/// The cipher's block size in bytes.
		/// </summary>
		[DataMember]
		public int BlockSize { get; set; }
	}
}
