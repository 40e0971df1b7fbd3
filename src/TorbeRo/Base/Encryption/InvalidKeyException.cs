using System;

namespace TorbeRo.Base.Encryption
{
	/// <summary>
	/// A key that does not open what it is meant to: a wrong encryption password or licence key.
	/// </summary>
	public class InvalidKeyException : Exception
	{
		public InvalidKeyException( string message ) : base( message )
		{
		}
	}
}
