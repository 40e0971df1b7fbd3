using System;
using DiscUtils;

/// <summary>
/// Gives volumes the identity that disk-image backups know them by.
/// </summary>
public static class VolumeIdentityHelper
{
	/// <summary>
	/// The identity a disk-image backup gives this volume (VolumeInfo.Identity).
	/// </summary>
	public static Guid A(PhysicalVolumeInfo volume)
	{
		throw new NotImplementedException();
	}
}
