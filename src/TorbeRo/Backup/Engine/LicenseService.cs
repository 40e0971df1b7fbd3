using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// The licence questions and requests of a product; requests go to the licence server.
	/// </summary>
	public static class LicenseService<T> where T : LicenseProduct
	{
		public static T Instance()
		{
			return (T)LicenseProduct.A();
		}

		/// <summary>
		/// Whether the text is an e-mail address.
		/// </summary>
		public static bool A( string email )
		{
			return email != null && Regex.IsMatch( email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$" );
		}

		/// <summary>
		/// Whether a licence key is stored and the licence server confirms it.
		/// </summary>
		public static bool IsLicensed()
		{
			DateTime? expires;
			return LicenseDetails.Confirmed( LicenseData.Instance.ActivateKey, out expires );
		}

		/// <summary>
		/// The free edition runs without a licence.
		/// </summary>
		public static bool IsFreeware()
		{
			return LicensedProduct.Current.Limited;
		}

		/// <summary>
		/// Whether the edition in use is activated with a licence key (not the free or the managed
		/// edition).
		/// </summary>
		public static bool c()
		{
			return !LicensedProduct.Current.Limited && !LicensedProduct.Current.Managed;
		}

		/// <summary>
		/// Whether the machine runs a server edition of Windows.
		/// </summary>
		public static bool C()
		{
			var type = Registry.GetValue( @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", null ) as string;
			return type == "ServerNT" || type == "LanmanNT";
		}

		/// <summary>
		/// Online activation of the edition in use with a key.
		/// </summary>
		public static bool A( string email, string key, out string error )
		{
			DateTime? expires;
			return Instance().Activate( email, LicensedProduct.Current.Code, key, false, out error, out expires, string.Empty );
		}

		/// <summary>
		/// Frees the stored key on the licence server, so it can be used on another machine.
		/// </summary>
		public static ResetResult Reset()
		{
			var data = LicenseData.Instance;
			var result = LicenseServer.Reset( data.UserEmail, data.ActivateKey );
			if ( result == ResetResult.OK )
			{
				data.ActivateKey = null;
				data.Save();
			}
			return result;
		}

		/// <summary>
		/// When the confirmed licence, or else the confirmed trial, ends.
		/// </summary>
		public static DateTime? MaintenanceExpiryDate()
		{
			DateTime? expires;
			if ( LicenseDetails.Confirmed( LicenseData.Instance.ActivateKey, out expires ) || LicenseDetails.Confirmed( LicenseData.Instance.TrialActivationCode, out expires ) )
				return expires;
			return null;
		}
	}

	/// <summary>
	/// The outcome of a licence reset.
	/// </summary>
	public enum ResetResult
	{
		OK,
		Success = OK,
		UNKNOWN_ERROR,
		Stopped = UNKNOWN_ERROR,
		/// <summary>
		/// The licence server refused the reset.
		/// </summary>
		Refused
	}
}
