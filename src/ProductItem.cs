using TorbeRo.Backup.Engine;

/// <summary>
/// An edition as the product lists it.
/// </summary>
public class ProductItem : LicensedProduct
{
	/// <summary>
	/// Whether the edition may be chosen by a user (the managed edition comes with its service).
	/// </summary>
	public bool Offered { get; set; }

	public bool B() { return Offered; }
}
