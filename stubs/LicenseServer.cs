// Stand-in for the licence server (activation, licence check, reset, offline response), an
// outside system. It refuses every request, so nothing can make the program licensed.
using System;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// The licence server; this stand-in refuses every request.
	/// </summary>
	public static class LicenseServer
	{
		private const string Refusal = "The licence server refused the request.";

		/// <summary>
		/// Activates an edition with a key, or a trial.
		/// </summary>
		public static bool Activate( string email, string productCode, string key, bool trial, string trialCode, out string message, out DateTime? expires )
		{
			message = Refusal;
			expires = null;
			return false;
		}

		/// <summary>
		/// Whether the key or trial code is valid for the e-mail address, and until when.
		/// </summary>
		public static bool Check( string email, string keyOrCode, out DateTime? expires )
		{
			expires = null;
			return false;
		}

		/// <summary>
		/// Frees a key for use on another machine.
		/// </summary>
		public static ResetResult Reset( string email, string key )
		{
			return ResetResult.Refused;
		}

		/// <summary>
		/// Checks the response support sent for an offline request.
		/// </summary>
		public static bool ApplyOfflineResponse( string email, string key, string response, out string error )
		{
			error = Refusal;
			return false;
		}
	}
}
