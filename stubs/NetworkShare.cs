// Stands in for connecting a Windows network share (a \\server\share path) with its stored login:
// the share counts as reachable when its server answers on the file-sharing port (445); no session
// is opened and the login is not sent.
using System;
using System.IO;
using System.Net.Sockets;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Connections to Windows network shares.
	/// </summary>
	public static class NetworkShare
	{
		/// <summary>
		/// Throws an <see cref="IOException"/> when the server of the \\server\share path does not answer.
		/// </summary>
		public static void Connect( string unc )
		{
			string server = unc.Substring( 2 ).Split( '\\' )[ 0 ];
			try
			{
				using ( var client = new TcpClient() )
					if ( !client.ConnectAsync( server, 445 ).Wait( 5000 ) )
						throw new TimeoutException( "no answer" );
			}
			catch ( Exception e )
			{
				throw new IOException( string.Format( "The server of {0} cannot be reached: {1}", unc, ( e.InnerException ?? e ).Message ) );
			}
		}
	}
}
