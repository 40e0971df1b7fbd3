using System;
using System.Collections.Generic;
using System.Linq;
using TorbeRo.Backup.Engine;

/// <summary>
/// This program as a licensed product: its editions and its activation. Whatever it activates,
/// the licence counts only while the licence server confirms it.
/// </summary>
public class LicenseProduct : LicenseDetails, ILicenseActivator
{
	private static readonly LicenseProduct instance = new LicenseProduct();

	/// <summary>
	/// The product.
	/// </summary>
	public static LicenseProduct A()
	{
		return instance;
	}

	public static ILicenseActivator GetLicenseActivator()
	{
		return instance;
	}

	/// <summary>
	/// Every edition of the product.
	/// </summary>
	public IList<ProductItem> a()
	{
		return LicensedProduct.Editions;
	}

	/// <summary>
	/// The editions a user may choose.
	/// </summary>
	public IList<ProductItem> B()
	{
		return hK().ToList();
	}

	/// <summary>
	/// Whether the product is licensed. The program keeps no other text to show and knows of no
	/// licence moved from another machine.
	/// </summary>
	public bool BackupPresent( out string serviceName, out bool migrated )
	{
		serviceName = null;
		migrated = false;
		return LicenseService<LicenseProduct>.IsLicensed();
	}

	public bool A( string email, string key, string response, out string error )
	{
		if ( !LicenseServer.ApplyOfflineResponse( email, key, response, out error ) )
			return false;
		Store( email, key, null, null );
		return true;
	}

	public bool Activate( string email, string productCode, string key, bool trial, out string message, out DateTime? expires, string trialCode )
	{
		if ( !LicenseServer.Activate( email, productCode, key, trial, trialCode, out message, out expires ) )
			return false;
		Store( email, trial ? null : key, productCode, trial ? trialCode : null );
		return true;
	}

	/// <summary>
	/// Asks the licence server for a trial as the request says; its answer goes to request.Result.
	/// </summary>
	public bool A( ActivationRequest request )
	{
		string message;
		DateTime? expires;
		bool activated = Activate( request.Email, request.ProductCode, null, request.Trial, out message, out expires, request.TrialCode );
		request.Result = message;
		return activated;
	}

	private static void Store( string email, string key, string productCode, string trialCode )
	{
		var data = LicenseData.Instance;
		data.UserEmail = email;
		if ( !string.IsNullOrEmpty( key ) )
			data.ActivateKey = key;
		if ( !string.IsNullOrEmpty( trialCode ) )
			data.TrialActivationCode = trialCode;
		if ( !string.IsNullOrEmpty( productCode ) )
			data.DefaultProductID = productCode;
		data.Save();
	}
}
