using System;
using System.Collections.Generic;
using System.Linq;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// The licence state of the installation. A stored key or trial code counts only when the
	/// licence server confirms it.
	/// </summary>
	public class LicenseDetails
	{
		/// <summary>
		/// The editions a trial can be asked for.
		/// </summary>
		public IEnumerable<ProductItem> hK()
		{
			return LicensedProduct.Editions.Where( e => e.Offered );
		}

		/// <summary>
		/// The code of the edition in use, which a product trial is asked for.
		/// </summary>
		public string hj()
		{
			return LicensedProduct.Current.Code;
		}

		/// <summary>
		/// The e-mail address the licence is for.
		/// </summary>
		public string c()
		{
			return LicenseData.Instance.UserEmail;
		}

		/// <summary>
		/// The trial's state: a stored trial code the licence server confirms, else no licence.
		/// </summary>
		public TrialState LicenseCheckResult()
		{
			DateTime? expires;
			if ( !Confirmed( LicenseData.Instance.TrialActivationCode, out expires ) )
				return TrialState.NoLicense;
			return expires.HasValue && expires.Value < DateTime.Now ? TrialState.Expired : TrialState.TrialLicense;
		}

		/// <summary>
		/// The text of an offline activation request, for the user to send to support.
		/// </summary>
		public string B( OfflineRequest request )
		{
			return string.Join( Environment.NewLine, new[]
			{
				"Email: " + request.Email,
				"Edition: " + request.ProductCode,
				"Key: " + request.Key,
				"Product trial: " + request.ProductTrial,
				"Trial code: " + request.TrialCode,
				"Machine: " + Environment.MachineName,
			} );
		}

		/// <summary>
		/// Whether the licence server confirms the stored e-mail address with this key or code.
		/// </summary>
		internal static bool Confirmed( string keyOrCode, out DateTime? expires )
		{
			expires = null;
			return !string.IsNullOrEmpty( keyOrCode ) && LicenseServer.Check( LicenseData.Instance.UserEmail, keyOrCode, out expires );
		}
	}

	/// <summary>
	/// The state of a trial licence.
	/// </summary>
	public enum TrialState
	{
		NoLicense,
		TrialLicense,
		TimeTrialLicense,
		Expired,
		Locked
	}
}
