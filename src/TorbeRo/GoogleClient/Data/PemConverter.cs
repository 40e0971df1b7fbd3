using System;
using System.Text;

namespace TorbeRo.GoogleClient.Data
{
	/// <summary>
	/// Turns PEM text into the bytes it encodes.
	/// </summary>
	public static class PemConverter
	{
		/// <summary>
		/// The Base64 body of the PEM text, without its BEGIN and END lines, decoded.
		/// </summary>
		public static byte[] Decode( string pem )
		{
			var body = new StringBuilder();
			foreach ( string line in pem.Split( '\n' ) )
			{
				string text = line.Trim();
				if ( text.Length > 0 && !text.StartsWith( "-----", StringComparison.Ordinal ) )
					body.Append( text );
			}
			return Convert.FromBase64String( body.ToString() );
		}
	}
}
