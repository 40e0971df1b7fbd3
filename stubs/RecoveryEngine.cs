// Stand-in for the recovery-media builder (the boot image made from this machine's system).
using System;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Builds recovery media.
	/// </summary>
	public class RecoveryEngine
	{
		/// <summary>
		/// Called once for each step of the build.
		/// </summary>
		public delegate void RecoveryCallback(int stepNumber, int numberOfSteps, string stepDescription);

		/// <summary>
		/// Builds the media the request describes into its destination.
		/// </summary>
		public void Create(RecoveryRequest request)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// What to build and where.
		/// </summary>
		public class RecoveryRequest
		{
			public RecoveryRequest(bool allowTestMode, string destination, string settingsFolder, string editionName, string commonSettingsFolder,
				string password, string applicationFolder, bool reinstall, string systemDriveSize, RecoveryCallback callback,
				string driverFolder, int size, bool force)
			{
				AllowTestMode = allowTestMode;
				Destination = destination;
				SettingsFolder = settingsFolder;
				EditionName = editionName;
				CommonSettingsFolder = commonSettingsFolder;
				Password = password;
				ApplicationFolder = applicationFolder;
				Reinstall = reinstall;
				SystemDriveSize = systemDriveSize;
				Callback = callback;
				DriverFolder = driverFolder;
				Size = size;
				Force = force;
			}

			public bool AllowTestMode { get; private set; }

			public string Destination { get; private set; }

			public string SettingsFolder { get; private set; }

			public string EditionName { get; private set; }

			public string CommonSettingsFolder { get; private set; }

			public string Password { get; private set; }

			public string ApplicationFolder { get; private set; }

			public bool Reinstall { get; private set; }

			public string SystemDriveSize { get; private set; }

			public RecoveryCallback Callback { get; private set; }

			/// <summary>
			/// Folder of extra drivers to add.
			/// </summary>
			public string DriverFolder { get; private set; }

			/// <summary>
			/// Size of the media in megabytes (0, 256 or 512).
			/// </summary>
			public int Size { get; private set; }

			public bool Force { get; private set; }
		}
	}
}
