/// <summary>
/// What a long run polls to learn whether it should stop.
/// </summary>
public interface ICancelable
{
	bool IsCanceled { get; }
}

/// <summary>
/// A stop request that any thread may raise and read.
/// </summary>
public class CancellationFlag : ICancelable
{
	private volatile bool canceled;

	public bool IsCanceled { get { return canceled; } }

	public void Cancel()
	{
		canceled = true;
	}
}
