using TorbeRo.Backup.Engine;

/// <summary>
/// What the edition in use offers; it answers from the edition the program's own commands stored.
/// </summary>
public static class EditionInfo
{
	private static ProductItem Current { get { return LicensedProduct.Current; } }

	/// <summary>
	/// The managed-backup-service edition.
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
}
