using System;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Activates the product's licence and tells whether it is licensed.
	/// </summary>
	public interface ILicenseActivator
	{
		/// <summary>
		/// Whether a licensed product is present. serviceName is a text to show in its place and
		/// migrated tells that the licence moved from another machine.
		/// </summary>
		bool BackupPresent( out string serviceName, out bool migrated );

		/// <summary>
		/// Offline activation: applies the response support sent for an offline request.
		/// </summary>
		bool A( string email, string key, string response, out string error );

		/// <summary>
		/// Online activation of an edition with a key, or of a trial; message is the activated
		/// product's name, or the error.
		/// </summary>
		bool Activate( string email, string productCode, string key, bool trial, out string message, out DateTime? expires, string trialCode );
	}
}
