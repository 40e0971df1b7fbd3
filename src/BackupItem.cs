/// <summary>
/// A file or folder in storage, or the outcome of work on one: what scans report, copy jobs upload
/// and delete tasks remove.
/// </summary>
public class BackupItem
{
	private static readonly char[] Separators = { '/', '\\' };

	private readonly string path;
	private readonly long size;

	public BackupItem( string path, long size )
	{
		this.path = path;
		this.size = size;
	}

	public string GetPath() { return path; }

	/// <summary>
	/// Same as <see cref="GetPath"/>.
	/// </summary>
	public string Key { get { return path; } }

	/// <summary>
	/// The last part of the path.
	/// </summary>
	public string GetName()
	{
		string trimmed = path.TrimEnd( Separators );
		return trimmed.Substring( trimmed.LastIndexOfAny( Separators ) + 1 );
	}

	/// <summary>
	/// The item's size in bytes.
	/// </summary>
	public virtual long GetSize() { return size; }
}
