namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// What the running engine holds in memory.
	/// </summary>
	public static class EngineState
	{
		/// <summary>
		/// The master password in force (its encrypted form), as last set in this process.
		/// </summary>
		public static string MasterPassword { get; set; }
	}
}
