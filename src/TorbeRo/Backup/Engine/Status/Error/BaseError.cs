namespace TorbeRo.Backup.Engine.Status.Error
{
	/// <summary>
	/// The error that ended a run.
	/// </summary>
	public class BaseError
	{
		public BaseError()
		{
		}

		public BaseError( string message )
		{
			Message = message;
		}

		public string Message { get; set; }
	}
}
