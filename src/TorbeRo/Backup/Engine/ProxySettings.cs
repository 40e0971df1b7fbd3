using System.Net;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// The proxy the engine's web requests go through.
	/// </summary>
	public class ProxySettings
	{
		public bool UseProxy { get; set; }

		/// <summary>
		/// Use the system's proxy instead of the address below.
		/// </summary>
		public bool UseDefault { get; set; }

		public string Address { get; set; }

		public int Port { get; set; }

		public bool UseAuthentication { get; set; }

		public string Domain { get; set; }

		public string User { get; set; }

		public string Password { get; set; }

		/// <summary>
		/// Makes these settings the proxy of every web request this process makes.
		/// </summary>
		public void ApplyProxy()
		{
			if ( !UseProxy )
			{
				WebRequest.DefaultWebProxy = null;
				return;
			}
			var proxy = UseDefault ? WebRequest.GetSystemWebProxy() : new WebProxy( Address, Port );
			if ( UseAuthentication )
				proxy.Credentials = new NetworkCredential( User, Password, Domain );
			WebRequest.DefaultWebProxy = proxy;
		}
	}
}
