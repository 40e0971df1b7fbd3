using TorbeRo.Backup.Engine;

/// <summary>
/// Switches the licence between the current user and all users of the machine.
/// </summary>
public class LicenseActivator
{
	/// <summary>
	/// Stores whether the licence is for all users of the machine (true) or for the current user.
	/// </summary>
	public bool A( bool commonUserMode )
	{
		LicenseData.Instance.CommonUserMode = commonUserMode;
		LicenseData.Instance.Save();
		return true;
	}
}
