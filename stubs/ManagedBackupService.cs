// Stand-in for the managed-backup web service, its AD bridges and its licence side: outside
// systems this program talks to. The service keeps its state (its users, the storage it gives each
// of them, the notifications it got) in ManagedService.xml in the data folder; a user it does not
// know yet is signed up with the password given, and a bucket of the cloud-storage stand-in is made
// for them. It exports the account list that a remote restore is given. The licence side always
// refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using System.Xml.Serialization;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Client.Options;
using TorbeRo.Client.SG.MBS;

namespace TorbeRo.Backup.Engine.WebService.MBS
{
	public static class MBSWebHelper
	{
		/// <summary>
		/// Signs in (login and password, or the stored ones when null) and brings the given
		/// connections (null: the stored accounts) in line with the storage the service gives the
		/// user: new storage is added, SSL set to useSSL.
		/// </summary>
		public static UpdateAccountResult UpdateAccount( string login, string password, List<SGConnection> connections, bool useSSL )
		{
			var settings = EngineSettings.Instance;
			var user = ManagedServiceState.SignIn( login ?? settings.MBSUser, password ?? settings.MBSPassword );
			var list = connections ?? settings.Accounts.OfType<SGConnection>().ToList();
			bool changed = false;
			foreach ( var offered in user.Storage )
			{
				var stored = list.FirstOrDefault( c => c.ID == offered.ID );
				if ( stored == null )
				{
					stored = (SGConnection)offered.Clone();
					stored.BackupPath = Environment.MachineName;
					list.Add( stored );
					if ( connections == null )
						settings.Accounts.Add( stored );
					changed = true;
				}
				if ( stored.UseSSL != useSSL || stored.Bucket != offered.Bucket || stored.SGLogin != user.User )
				{
					stored.UseSSL = useSSL;
					stored.Bucket = offered.Bucket;
					stored.SGLogin = user.User;
					stored.SGPassword = user.Password;
					changed = true;
				}
			}
			return new UpdateAccountResult { Connections = list, NeedToSaveSettings = changed };
		}

		/// <summary>
		/// Stores the connections among the accounts (replacing those of the same ID) and saves.
		/// </summary>
		public static void SaveNewSGConnecetions( List<SGConnection> connections )
		{
			foreach ( var connection in connections )
				EngineSettings.Instance.UpdateAccounts( connection, false );
			EngineSettings.Save( false );
		}

		private static readonly string[] SecretNames = { "SecretKey", "SharedKey", "ApplicationKey", "ApiKey", "SGPassword" };

		/// <summary>
		/// The account list that the service hands a remote restore: the accounts of the settings
		/// file, each secret (key, password) encrypted and the list encrypted, under the key that the
		/// service and the program share.
		/// </summary>
		public static string ExportAccounts( string settingsFile )
		{
			var accounts = new XElement( "ArrayOfBaseConnection", XDocument.Load( settingsFile ).Root.Element( "Accounts" ).Elements() );
			foreach ( var secret in accounts.Descendants().Where( e => SecretNames.Contains( e.Name.LocalName ) && e.Value.Length > 0 ) )
				secret.Value = Settings.Encrypt( secret.Value, Settings.ServiceKey );
			return Settings.Encrypt( accounts.ToString(), Settings.ServiceKey );
		}
	}

	/// <summary>
	/// The service's state, kept in the data folder.
	/// </summary>
	public class ManagedServiceState
	{
		public List<ManagedUser> Users { get; set; } = new List<ManagedUser>();

		/// <summary>
		/// The notifications the service got, oldest first.
		/// </summary>
		public List<string> Events { get; set; } = new List<string>();

		private static string FilePath { get { return Path.Combine( EngineSettings.DefaultSettingsFolder, "ManagedService.xml" ); } }

		public static ManagedServiceState Load()
		{
			if ( !File.Exists( FilePath ) )
				return new ManagedServiceState();
			using ( var stream = File.OpenRead( FilePath ) )
				return (ManagedServiceState)new XmlSerializer( typeof( ManagedServiceState ) ).Deserialize( stream );
		}

		public void Save()
		{
			Directory.CreateDirectory( EngineSettings.DefaultSettingsFolder );
			using ( var stream = File.Create( FilePath ) )
				new XmlSerializer( typeof( ManagedServiceState ) ).Serialize( stream, this );
		}

		/// <summary>
		/// The user with this login and password; an unknown login is signed up with a storage
		/// bucket of its own. A SOAP fault tells a missing login or a wrong password.
		/// </summary>
		public static ManagedUser SignIn( string login, string password )
		{
			if ( string.IsNullOrEmpty( login ) )
				throw new SoapException( "No user is given.", SoapException.ClientFaultCode );
			var state = Load();
			var user = state.Users.FirstOrDefault( u => u.User == login );
			if ( user == null )
			{
				var bucket = "mbs-" + new string( login.Select( c => char.IsLetterOrDigit( c ) ? char.ToLowerInvariant( c ) : '-' ).ToArray() );
				CloudStorage.CreateBucket( bucket );
				user = new ManagedUser { User = login, Password = password };
				user.Storage.Add( new SGConnection { DisplayName = login, Bucket = bucket } );
				state.Users.Add( user );
				state.Save();
			}
			else if ( user.Password != password )
				throw new SoapException( "The user name or password is wrong.", SoapException.ClientFaultCode );
			return user;
		}

		/// <summary>
		/// Records a notification the service got.
		/// </summary>
		public static void Notify( string text )
		{
			var state = Load();
			state.Events.Add( DateTime.UtcNow.ToString( "s" ) + " " + text );
			state.Save();
		}
	}

	/// <summary>
	/// A user of the service and the storage it gives them.
	/// </summary>
	public class ManagedUser
	{
		public string User { get; set; }

		public string Password { get; set; }

		public List<SGConnection> Storage { get; set; } = new List<SGConnection>();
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
	/// <summary>
	/// The AD bridge at an endpoint: gives a token for the signed-in Windows user.
	/// </summary>
	public class ADBridgeHelper
	{
		private readonly string endpoint;

		public ADBridgeHelper( string endpoint )
		{
			this.endpoint = endpoint;
		}

		/// <summary>
		/// The signed-in user's login, and a new token as the password; fails when the endpoint is
		/// not an address.
		/// </summary>
		public string GetToken( out string password )
		{
			Uri address;
			if ( !Uri.TryCreate( endpoint, UriKind.Absolute, out address ) )
				throw new ArgumentException( string.Format( "The AD bridge endpoint '{0}' is not an address.", endpoint ) );
			password = Guid.NewGuid().ToString( "N" );
			return WindowsIdentity.GetCurrent().Name;
		}
	}

	/// <summary>
	/// Signs the Windows user in to the service without an AD bridge.
	/// </summary>
	public class ADBridgeLessHelper
	{
		/// <summary>
		/// The signed-in user's name and a new token.
		/// </summary>
		public ADLessResponse GetToken()
		{
			return new ADLessResponse { SID = WindowsIdentity.GetCurrent().Name, Token = Guid.NewGuid().ToString( "N" ) };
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
	/// Sends this machine's licence information to the service, which refuses it.
	/// </summary>
	public static void L()
	{
		throw new InvalidOperationException( "The licence service refused the request." );
	}
}

/// <summary>
/// Looks up the AD bridge's endpoint by the owner's name: the service knows the endpoint the last
/// bridge sign-in used.
/// </summary>
public static class ADBridgeEndpointLookup
{
	public static string GetEndpoint( string name )
	{
		var endpoint = TorbeRo.Backup.Engine.EngineSettings.Instance.MBSWindowsEndpoint;
		if ( string.IsNullOrEmpty( endpoint ) )
			throw new InvalidOperationException( string.Format( "No AD bridge endpoint is known for {0}.", name ) );
		return endpoint;
	}
}

/// <summary>
/// Tells the managed service that this machine has its first account.
/// </summary>
public static class FirstAccountNotifier
{
	public static void Notify()
	{
		TorbeRo.Backup.Engine.WebService.MBS.ManagedServiceState.Notify( string.Format( "first account: {0} on {1}", TorbeRo.Backup.Engine.EngineSettings.Instance.MBSUser, Environment.MachineName ) );
	}
}
