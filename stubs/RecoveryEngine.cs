// Stand-in for the recovery-media builder (the boot image made from this machine's system). It
// builds the media as a folder: the engine's settings, the extra drivers, and recovery.ini, which
// says how the media starts (edition, program folder, test mode, reinstall, system drive size,
// media size, and a salted SHA-256 of the password when one is set).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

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

		private const int Steps = 4;

		/// <summary>
		/// Builds the media the request describes into its destination folder, which must be empty or
		/// missing unless Force is set.
		/// </summary>
		public void Create(RecoveryRequest request)
		{
			if (string.IsNullOrEmpty(request.Destination))
			{
				throw new ArgumentException("No destination is given for the recovery media.");
			}
			request.Callback(1, Steps, "Preparing " + request.Destination);
			if (Directory.Exists(request.Destination) && Directory.EnumerateFileSystemEntries(request.Destination).Any() && !request.Force)
			{
				throw new IOException("The destination " + request.Destination + " is not empty.");
			}
			Directory.CreateDirectory(request.Destination);

			request.Callback(2, Steps, "Copying the settings from " + request.SettingsFolder);
			CopyFolder(request.SettingsFolder, Path.Combine(request.Destination, "Settings"), "*.xml");

			request.Callback(3, Steps, string.IsNullOrEmpty(request.DriverFolder) ? "No extra drivers" : "Copying the drivers from " + request.DriverFolder);
			if (!string.IsNullOrEmpty(request.DriverFolder))
			{
				CopyFolder(request.DriverFolder, Path.Combine(request.Destination, "Drivers"), "*");
			}

			request.Callback(4, Steps, "Writing the boot configuration");
			var ini = new StringBuilder();
			ini.AppendLine("Edition=" + request.EditionName);
			ini.AppendLine("ApplicationFolder=" + request.ApplicationFolder);
			ini.AppendLine("TestMode=" + request.AllowTestMode);
			ini.AppendLine("Reinstall=" + request.Reinstall);
			ini.AppendLine("SystemDriveSize=" + request.SystemDriveSize);
			ini.AppendLine("MediaSizeMB=" + request.Size);
			if (!string.IsNullOrEmpty(request.Password))
			{
				byte[] salt = Guid.NewGuid().ToByteArray();
				using (SHA256 sha = SHA256.Create())
				{
					byte[] hash = sha.ComputeHash(salt.Concat(Encoding.UTF8.GetBytes(request.Password)).ToArray());
					ini.AppendLine("PasswordSalt=" + Convert.ToBase64String(salt));
					ini.AppendLine("PasswordHash=" + Convert.ToBase64String(hash));
				}
			}
			File.WriteAllText(Path.Combine(request.Destination, "recovery.ini"), ini.ToString());
		}

		private static void CopyFolder(string source, string target, string pattern)
		{
			if (!Directory.Exists(source))
			{
				return;
			}
			foreach (string file in Directory.GetFiles(source, pattern, SearchOption.AllDirectories))
			{
				string copy = Path.Combine(target, file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy, true);
			}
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
