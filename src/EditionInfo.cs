using System;
using System.IO;
using System.IO.Compression;
using TorbeRo.Backup.Engine;

/// <summary>
/// What the edition in use offers; it answers from the edition the program's own commands stored
/// (LicensedProduct.Current), by default the unmanaged full edition.
/// </summary>
public static class EditionInfo
{
	private static ProductItem Current { get { return LicensedProduct.Current; } }

	/// <summary>
	/// The managed-backup-service edition: accounts and licences come from the service.
	/// </summary>
	public static bool IsManaged() { return Current.Managed; }

	public static bool IsMbs() { return IsManaged(); }

	/// <summary>
	/// The managed-backup-service edition (the same answer as IsManaged).
	/// </summary>
	public static bool ad() { return Current.Managed; }

	/// <summary>
	/// Whether the managed accounts can sign in through the AD bridge.
	/// </summary>
	public static bool c() { return Current.Managed; }

	/// <summary>
	/// Whether the managed accounts can sign in with the bridge-less token.
	/// </summary>
	public static bool D() { return Current.Managed; }

	/// <summary>
	/// Whether the managed service's cloud is asked for the licence state.
	/// </summary>
	public static bool IsMbsCloud() { return Current.Managed; }

	/// <summary>
	/// The unmanaged full edition, neither free nor managed.
	/// </summary>
	public static bool IsFullVersion() { return !Current.Managed && !Current.Limited; }

	/// <summary>
	/// Whether the edition is licensed by this program (key, trial), not by a managed service.
	/// </summary>
	public static bool HasLicensing() { return !Current.Managed; }

	/// <summary>
	/// Whether the product is activated with a licence the licence server confirms.
	/// </summary>
	public static bool IsActivated() { return LicenseService<LicenseProduct>.IsLicensed(); }

	/// <summary>
	/// The free edition, with the paid features left out.
	/// </summary>
	public static bool IsLimitedEdition() { return Current.Limited; }

	public static bool SupportsImageBased() { return Current.ImageBased; }

	public static bool SupportsDatabase() { return Current.Databases; }

	/// <summary>
	/// Whether the SQL Server staging folder can be set (editions with database backup).
	/// </summary>
	public static bool aC() { return Current.Databases; }

	/// <summary>
	/// Whether the advanced settings may be changed here; a managed edition's provider sets them.
	/// </summary>
	public static bool SupportsSettings() { return !Current.Managed; }

	/// <summary>
	/// Whether accounts can be added; in a managed edition they come from the service.
	/// </summary>
	public static bool AllowsAccountCreation() { return !Current.Managed; }

	/// <summary>
	/// Whether accounts of one's own can be added, so the note on them applies.
	/// </summary>
	public static bool HasAccountNote() { return !Current.Managed; }

	/// <summary>
	/// Whether the managed storage has a size limit to note.
	/// </summary>
	public static bool SupportsStorageLimits() { return Current.Managed; }

	public static bool SupportsDeduplication() { return Current.Managed; }

	/// <summary>
	/// Whether a comment can be stored with a managed account.
	/// </summary>
	public static bool SupportsComments() { return Current.Managed; }

	/// <summary>
	/// Whether file permissions can be backed up (the paid editions).
	/// </summary>
	public static bool SupportsNtfsPermissions() { return !Current.Limited; }

	/// <summary>
	/// Whether the seeding option is offered (the paid editions).
	/// </summary>
	public static bool aN() { return !Current.Limited; }

	/// <summary>
	/// Whether notifications go through the managed service, so plans set no recipient or subject.
	/// </summary>
	public static bool IsOfflineMode() { return Current.Managed; }

	/// <summary>
	/// Whether notifications must go through a mail server of the user's own (the free edition has
	/// no product mail service).
	/// </summary>
	public static bool UsesSmtpServer() { return Current.Limited; }

	/// <summary>
	/// Whether notifications must use a mail server of the user's own (the same answer as
	/// UsesSmtpServer).
	/// </summary>
	public static bool m() { return Current.Limited; }

	/// <summary>
	/// Whether the provider's default names are read from the program's folder (managed edition).
	/// </summary>
	public static bool ac() { return Current.Managed; }

	/// <summary>
	/// A provider's build shows the provider's program name in examples.
	/// </summary>
	public static bool IsCustomBranded() { return Current.Managed; }

	public static string GetName() { return Current.Name; }

	/// <summary>
	/// Whether a network share needs stored credentials: the managed edition's service cannot use
	/// the user's sign-in.
	/// </summary>
	public static bool DefaultNetworkCredentialRequired() { return Current.Managed; }

	/// <summary>
	/// Whether the free edition's limits apply.
	/// </summary>
	public static bool GetLicenseLimits() { return Current.Limited; }

	/// <summary>
	/// The edition's record: what it offers.
	/// </summary>
	public static ProductItem GetEditionFeatures() { return Current; }

	/// <summary>
	/// The root of the drive the program runs from.
	/// </summary>
	public static string GetDefaultDrive() { return Path.GetPathRoot( AppDomain.CurrentDomain.BaseDirectory ); }

	/// <summary>
	/// Whether image metadata is compressed; every edition does.
	/// </summary>
	public static bool GetCompressProtocol() { return true; }

	/// <summary>
	/// How hard image metadata is compressed: the free edition favours speed.
	/// </summary>
	public static CompressionLevel GetCompressLevel() { return Current.Limited ? CompressionLevel.Fastest : CompressionLevel.Optimal; }
}
