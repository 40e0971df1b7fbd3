// Stand-in for the managed-backup web service, its AD bridges and its licence side: outside
// systems this program talks to. The licence side always refuses.
using System;
using System.Collections.Generic;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Client.SG.MBS;

namespace TorbeRo.Backup.Engine.WebService.MBS
{
	public static class MBSWebHelper
	{
		public static UpdateAccountResult UpdateAccount( string login, string password, List<SGConnection> connections, bool useSSL )
		{
			throw new NotImplementedException();
		}

		public static void SaveNewSGConnecetions( List<SGConnection> connections )
		{
			throw new NotImplementedException();
		}
	}
}

namespace TorbeRo.Client.SG.MBS
{
	public class UpdateAccountResult
	{
		public List<SGConnection> Connections { get; set; }

		/// <summary>
		/// True when the update changed the stored accounts, so the settings need saving.
		/// </summary>
		public bool NeedToSaveSettings { get; set; }
	}

	public class ADLessResponse
	{
		public string SID { get; set; }

		public string Token { get; set; }
	}

	public class CheckLicenseResponse
	{
		public Guid LicenseId { get; set; }
	}
}

namespace TorbeRo.Backup.Engine.Web
{
	public class ADBridgeHelper
	{
		public ADBridgeHelper( string endpoint )
		{
		}

		public string GetToken( out string password )
		{
			throw new NotImplementedException();
		}
	}

	public class ADBridgeLessHelper
	{
		public ADLessResponse GetToken()
		{
			throw new NotImplementedException();
		}

		public class ADBridgeLessException : Exception
		{
			public ADBridgeLessException( string message ) : base( message )
			{
			}
		}
	}
}

/// <summary>
/// The managed service's licence side; it refuses every request.
/// </summary>
public static class LicenseApi
{
	public static CheckLicenseResponse CheckLicense( string user, string password )
	{
		return null;
	}

	/// <summary>
	/// Whether the service grants this machine a restore-only licence; it grants none.
	/// </summary>
	public static bool IsRestoreOnly()
	{
		return false;
	}

	/// <summary>
	/// Sends this machine's licence information to the service.
	/// </summary>
	public static void L()
	{
		throw new NotImplementedException();
	}
}

/// <summary>
/// Looks up the AD bridge's endpoint by the owner's name.
/// </summary>
public static class yc
{
	public static string D( string name )
	{
		throw new NotImplementedException();
	}
}

/// <summary>
/// Tells the managed service that this machine has its first account.
/// </summary>
public static class Vh
{
	public static void C()
	{
		throw new NotImplementedException();
	}
}
