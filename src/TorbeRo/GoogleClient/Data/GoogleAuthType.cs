namespace TorbeRo.GoogleClient.Data
{
	/// <summary>
	/// How a Google account logs in: with an access and secret key, or with a service account's
	/// key file.
	/// </summary>
	public enum GoogleAuthType
	{
		Default,
		JsonKey
	}

	/// <summary>
	/// The kind of OAuth 2.0 client a Google account acts as.
	/// </summary>
	public enum GoogleOAuth20AppType
	{
		Web,
		Installed
	}

	/// <summary>
	/// The fields of a Google service account's JSON key file that an account needs.
	/// </summary>
	public class JsonKey
	{
		public string project_id { get; set; }

		public string client_email { get; set; }

		/// <summary>
		/// The private key as PEM text.
		/// </summary>
		public string private_key { get; set; }
	}
}
