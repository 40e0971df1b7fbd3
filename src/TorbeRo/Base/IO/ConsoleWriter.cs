using System;

namespace TorbeRo.Base.IO
{
	/// <summary>
	/// Writes straight to the console, past the command's buffered output.
	/// </summary>
	public static class ConsoleWriter
	{
		public static void Write( string text )
		{
			Console.WriteLine( text );
		}
	}
}
