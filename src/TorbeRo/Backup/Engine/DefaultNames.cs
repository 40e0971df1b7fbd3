using System;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Names the program gives things by default.
	/// </summary>
	public static class DefaultNames
	{
		/// <summary>
		/// The storage type name of the managed backup service's storage.
		/// </summary>
		public static string GetMbsStorageType()
		{
			return "MBS";
		}

		/// <summary>
		/// Applies the default names kept in the given program folder.
		/// </summary>
		public static void A( string folder )
		{
			throw new NotImplementedException();
		}
	}
}
