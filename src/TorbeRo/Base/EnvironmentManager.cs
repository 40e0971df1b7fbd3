using System;
using System.Linq;

namespace TorbeRo.Base
{
	/// <summary>
	/// The process's environment.
	/// </summary>
	public static class EnvironmentManager
	{
		/// <summary>
		/// The process's arguments, without the program's path.
		/// </summary>
		public static string[] GetArgs()
		{
			return Environment.GetCommandLineArgs().Skip( 1 ).ToArray();
		}
	}
}
