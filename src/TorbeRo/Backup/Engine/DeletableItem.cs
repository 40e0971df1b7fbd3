namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// An item in an account's storage that can be deleted: a folder, a file or one of its versions.
	/// </summary>
	public abstract class DeletableItem : BackupItem
	{
		private readonly BackupTarget target;

		protected DeletableItem( BackupTarget target, string path, long size ) : base( path, size )
		{
			this.target = target;
		}

		/// <summary>
		/// The storage the item is in.
		/// </summary>
		public BackupTarget GetTarget() { return target; }
	}
}
