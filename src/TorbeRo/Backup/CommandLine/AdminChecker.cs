using TorbeRo.Backup.Engine;

namespace TorbeRo.Backup.CommandLine
{
	/// <summary>
	/// Checks what the edition in use allows an administrator to do.
	/// </summary>
	public static class AdminChecker
	{
		/// <summary>
		/// Whether the edition is the managed backup edition, the one that may set a default account
		/// for all users of the machine.
		/// </summary>
		public static bool IsBackupOnlyEdition()
		{
			return LicensedProduct.Current.Managed;
		}
	}
}
