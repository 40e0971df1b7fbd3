namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Gives the engine's run-time application settings.
	/// </summary>
	public class AppSettingsProvider
	{
		private static readonly AppSettingsProvider instance = new AppSettingsProvider();

		private readonly AppSettings settings = new AppSettings();

		/// <summary>
		/// The provider in use.
		/// </summary>
		public static AppSettingsProvider GetInstance() { return instance; }

		/// <summary>
		/// The settings it provides.
		/// </summary>
		public AppSettings GetSettings() { return settings; }
	}

	/// <summary>
	/// The engine's run-time application settings.
	/// </summary>
	public class AppSettings
	{
		public CopyMoveOptions CopyMoveOptions { get; } = new CopyMoveOptions();

		/// <summary>
		/// Same as <see cref="TorbeRo.Backup.Engine.AdvancedOptions.Instance"/>.
		/// </summary>
		public AdvancedOptions AdvancedOptions { get { return AdvancedOptions.Instance; } }
	}

	/// <summary>
	/// Options of the runs that copy or move stored objects.
	/// </summary>
	public class CopyMoveOptions
	{
		/// <summary>
		/// Whether copies open what they read in shared mode.
		/// </summary>
		public bool ForceSharing { get; set; }
	}
}
