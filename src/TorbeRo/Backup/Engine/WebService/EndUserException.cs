using System;
using System.Web.Services.Protocols;

namespace TorbeRo.Backup.Engine.WebService
{
	/// <summary>
	/// A web-service fault whose message is meant for the user.
	/// </summary>
	public class EndUserException : Exception
	{
		public EndUserException( string message ) : base( message )
		{
		}

		/// <summary>
		/// The user's message a SOAP fault carries in its detail element, or null when it carries none.
		/// </summary>
		public static EndUserException GetException( SoapException fault )
		{
			var text = fault.Detail == null ? null : fault.Detail.InnerText;
			return string.IsNullOrWhiteSpace( text ) ? null : new EndUserException( text.Trim() );
		}
	}
}
