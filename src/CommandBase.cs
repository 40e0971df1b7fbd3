/*
 * Provides the shared plumbing for the backup command-line commands: option setup, account
 * connection and lookup, and a fixed run sequence for each command. MbsAccountHelper adds options
 * that depend on the edition checks. It checks the credentials given and obtains a login/token
 * pair, either from a bridge endpoint or from the bridge-less helper. That pair goes through a
 * license check and an account update, and the result is stored in the EngineSettings.Instance
 * singleton. ConnectionResolver picks an account from the settings by display name or ID, and
 * merges path options into PlanItems. CommandBase drives each command in a fixed order through its
 * lazily created OutputWriter: initialize options, parse, handle help or empty arguments, check
 * the master password, then call OnExecute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TorbeRo.Backup.CommandLine;
using System.Net.Security;
using TorbeRo.Backup.Engine.Web;
using System.Web.Services.Protocols;
using TorbeRo.Backup.Engine.WebService;
using TorbeRo.Client.SG.MBS;
using TorbeRo.Backup.Engine.WebService.MBS;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Base;
using TorbeRo.Base.CommandLine;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.CommandLine.Properties;
using App.Resources;

public static class MbsAccountHelper
{
	/// <summary>
	/// Each out option is set to null first, so callers can null-check options whose edition check
	/// failed. When EditionInfo.ad() is false, no option is added at all. The force option is
	/// always added when ad() passes, but it is hidden from help.
	/// </summary>
	public static void BuildMbsOptions( OutputWriter writer, out CommandOption adBridgeOption, out CommandOption adBridgeLessOption, out CommandOption endpointOption, out CommandOption forceOption )
	{
		forceOption = null;
		adBridgeOption = null;
		adBridgeLessOption = null;
		endpointOption = null;

		if ( !EditionInfo.ad() )
			return;

		if ( EditionInfo.c() )
		{
			adBridgeOption = new CommandOption( StringTable.A(), StringTable.a(), true );
			writer.Add( adBridgeOption );
		}

		if ( EditionInfo.D() )
		{
			adBridgeLessOption = new CommandOption( StringTable.B(), StringTable.b(), true );
			writer.Add( adBridgeLessOption );
		}

		if ( EditionInfo.c() )
		{
			endpointOption = new CommandOption( StringTable.C(), Resources.strAdBridgeEndpointParameterDescription );
			writer.Add( endpointOption );
		}

		forceOption = new CommandOption( StringTable.c(), StringTable.D(), true );
		forceOption.SetVisible( false );
		writer.Add( forceOption );
	}

	public static string ResolveEndpointAndToken( CommandOption endpointOption, out string login, out string password )
	{
		// Resolves the bridge endpoint and asks that endpoint for a token; GetToken returns the
		// login and sets the password.
		string endPoint;

		if ( !endpointOption.IsSpecified() )
		{
			// With no explicit endpoint, the lookup key is built from the owner ID in upper case.
			// A lookup failure is logged and then rethrown, so the caller still sees the original
			// exception.
			try
			{
				var remoteEndpoint = string.Format( StringTable.d(), EngineSettings.SGOwnerID.ToString().ToUpper() );
				endPoint = ADBridgeEndpointLookup.GetEndpoint( remoteEndpoint );
			}
			catch
			{
				MessageLog.WriteError( StringTable.E() );
				throw;
			}
		}
		else
			endPoint = endpointOption.GetValue();

		var helper = new ADBridgeHelper( endPoint );

		login = helper.GetToken( out password );

		return endPoint;
	}

	public static void ValidateMbsCredentials( CommandOption adBridgeOption, CommandOption adBridgeLessOption, CommandOption userOption, CommandOption passwordOption, CommandOption forceOption )
	{
		// The two bridge modes are mutually exclusive and are checked before anything else.
		// Missing user or password options are an error only when no local account exists and
		// neither bridge mode was chosen.
		var isLocalDefined = EngineSettings.Instance.IsMBSConnectionDefined;

		if ( adBridgeOption != null && adBridgeLessOption != null && adBridgeOption.IsSpecified() && adBridgeLessOption.IsSpecified() )
			throw new ArgumentException( string.Format( StringTable.e(), adBridgeOption.Name, adBridgeLessOption.Name ) );

		isLocalDefined = EngineSettings.Instance.IsMBSConnectionDefined;

		if ( !isLocalDefined )
		{
			// Both bridge options must be non-null here, so editions that did not create them skip
			// the user and password checks entirely.
			if ( adBridgeOption != null && !adBridgeOption.IsSpecified() && adBridgeLessOption != null && !adBridgeLessOption.IsSpecified() )
			{
				if ( !userOption.IsSpecified() && !passwordOption.IsSpecified() )
					throw new ArgumentException( Resources.strAuthMethodNotSpecified );
				if ( !userOption.IsSpecified() )
					throw new ArgumentException( Resources.strUser_email_is_not_specified );
				if ( !passwordOption.IsSpecified() )
					throw new ArgumentException( Resources.strUser_password_is_not_specified );
			}
		}
		else if ( forceOption.IsSpecified() )
			MessageLog.WriteNotice( Resources.strAccountIsAlreadyDefined );

	}

	/// <summary>
	/// Connects in bridge mode: it gets the token, verifies the license, refreshes the account
	/// connections and stores credentials tagged with authentication mode 1. Any failure throws
	/// before settings are changed.
	/// </summary>
	public static void ConnectMbsAccount( CommandOption endpointOption )
	{
		string login;
		string password;
		var endPoint = ResolveEndpointAndToken( endpointOption, out login, out password );

		var userDisplayName = System.Environment.UserName;

		// A null license response is the only failure treated here, and it aborts the connection
		// before any account data is touched.
		var checkLicenseResponse = LicenseApi.CheckLicense( login, password );

		if ( checkLicenseResponse == null )
			throw new Exception( StringTable.F() );

		var result = MBSWebHelper.UpdateAccount( login, password, null, true );
		// Every returned connection gets the token pair, so later calls on those connections
		// authenticate with the same credentials saved below.
		foreach ( var connection in result.Connections )
		{
			connection.SGLogin = login;
			connection.SGPassword = password;
		}

		EngineSettings.Instance.MBSWindowsAuthentication = 1;
		EngineSettings.Instance.MBSWindowsEndpoint = endPoint;
		EngineSettings.Instance.MBSUserDisplayName = userDisplayName;
		EngineSettings.Instance.MBSUser = login;
		EngineSettings.Instance.MBSPassword = password;

		MBSWebHelper.SaveNewSGConnecetions( result.Connections );
	}
	/// <summary>
	/// Applies account changes from the command line, then saves the settings and reports success.
	/// User and password can't be combined with the bridge option. Proxy settings are applied
	/// before any web call.
	/// </summary>
	public static void ModifyAccount( CommandOption userOption, CommandOption adBridgeOption, CommandOption passwordOption, CommandOption sslOption, CommandOption endpointOption, CommandOption adBridgeLessOption, CommandOption backupPathOption )
	{
		try
		{
			// Captured before any change so the first-account notification below fires only when
			// no account existed at the start.
			var isLocalDefined = EngineSettings.Instance.IsMBSConnectionDefined;

			EngineSettings.Instance.Proxer.ApplyProxy();

			if ( userOption.IsSpecified() )
			{
				if ( adBridgeOption != null && adBridgeOption.IsSpecified() )
					throw new Exception( string.Format( StringTable.f(), userOption.Name, adBridgeOption.Name ) );

				EngineSettings.Instance.MBSUser = userOption.GetValue();
			}

			if ( passwordOption.IsSpecified() )
			{
				if ( adBridgeOption != null && adBridgeOption.IsSpecified() )
					throw new Exception( string.Format( StringTable.f(), passwordOption.Name, adBridgeOption.Name ) );

				EngineSettings.Instance.MBSPassword = passwordOption.GetValue();
			}

			// SSL defaults to on unless the option gives an explicit value. The stored connections
			// are only touched when the option is present.
			var useSSL = true;
			if ( sslOption.IsSpecified() )
			{
				useSSL = sslOption.GetBoolValue();
			}

			if ( adBridgeOption != null && adBridgeOption.IsSpecified() )
			{
				ConnectMbsAccount( endpointOption );
			}
			else if ( adBridgeLessOption != null && adBridgeLessOption.IsSpecified() )
			{
				// A bridge-less failure has already been printed by ConnectWithAdBridgeLess, so
				// returning here skips saving and the success message.
				if ( !ConnectWithAdBridgeLess() )
					return;
			}
			else
			{
				MBSWebHelper.UpdateAccount( null, null, null, useSSL );
			}

			if ( sslOption.IsSpecified() || backupPathOption.IsSpecified() )
			{
				// The SSL and backup path values are written to every configured account, not only
				// to one selected account.
				foreach ( var connection in EngineSettings.Instance.Accounts )
				{
					if ( sslOption.IsSpecified() )
						connection.UseSSL = useSSL;

					if ( backupPathOption.IsSpecified() )
						connection.BackupPath = backupPathOption.GetValue();

					EngineSettings.Instance.UpdateAccounts( connection, false );
				}
			}

			EngineSettings.Save( false );

			if ( !isLocalDefined )
			{
				FirstAccountNotifier.Notify();
			}

			CommandConsole.WriteMessage( Resources.Account_is_successfully_modified );
		}
		catch ( SoapException ex )
		{
			var ue = EndUserException.GetException( ex );

			if ( ue == null )
				throw new Exception( ex.Message, ex );

			throw new Exception( ue.Message, ue );
		}
		catch
		{
			throw;
		}
	}

	/// <summary>
	/// Bridge-less counterpart of ConnectMbsAccount. The SID is the login and the token is the
	/// password, the existing connections are passed to the update, and the stored mode is 2 with
	/// an empty endpoint. Only ADBridgeLessException is caught; it is printed and yields false,
	/// while any other exception propagates.
	/// </summary>
	public static bool ConnectWithAdBridgeLess()
	{
		var helper = new ADBridgeLessHelper();
		string login;
		string password;
		List<SGConnection> connections;
		ADLessResponse adLessResponse;
		CheckLicenseResponse checkLicenseResponse;
		UpdateAccountResult updateAccountResult;
		try
		{
			adLessResponse = helper.GetToken();
			login = adLessResponse.SID;
			password = adLessResponse.Token;

			checkLicenseResponse = LicenseApi.CheckLicense( login, password );

			if ( checkLicenseResponse == null )
				throw new Exception( StringTable.F() );

			// Only the SGConnection accounts are passed to the update; other account types are
			// filtered out by OfType.
			connections = new List<SGConnection>( EngineSettings.Instance.Accounts.OfType<SGConnection>() );
			updateAccountResult = MBSWebHelper.UpdateAccount( login, password, connections, true );

			foreach ( var connection in updateAccountResult.Connections )
			{
				connection.SGLogin = login;
				connection.SGPassword = password;
			}
		}
		catch ( ADBridgeLessHelper.ADBridgeLessException e )
		{
			CommandConsole.WriteMessage( e.Message );

			return false;
		}

		EngineSettings.Instance.MBSUser = login;
		EngineSettings.Instance.MBSPassword = password;
		EngineSettings.Instance.MBSWindowsAuthentication = 2;
		EngineSettings.Instance.MBSWindowsEndpoint = string.Empty;
		EngineSettings.Instance.MBSUserDisplayName = System.Environment.UserName;

		MBSWebHelper.SaveNewSGConnecetions( updateAccountResult.Connections );

		return true;
	}

}

public class ConnectionResolver
{
	/// <summary>
	/// Returns the account whose display name matches case-insensitively, or null after logging an
	/// error.
	/// </summary>
	public BaseConnection FindAccountByName( CommandOption nameOption )
	{
		BaseConnection account = null;

		// With no name given, editions passing ad() fall back to the first account and others
		// fail. The loop below can still replace that fallback if a display name matches the
		// option's value.
		if ( !nameOption.IsSpecified() )
		{
			if ( EditionInfo.ad() )
			{
				if ( EngineSettings.Instance.Accounts.Count == 0 )
				{
					MessageLog.WriteError( StringTable.G() );
					return null;
				}

				account = EngineSettings.Instance.Accounts[ 0 ];
			}
			else
			{
				MessageLog.WriteError( StringTable.g() );
				return null;
			}
		}


		foreach ( var acc in EngineSettings.Instance.Accounts )
		{
			if ( string.Compare( acc.DisplayName, nameOption.GetValue(), true ) == 0 )
			{
				account = acc;
				break;
			}
		}

		if ( account == null )
		{
			MessageLog.WriteError( StringTable.H(), nameOption.GetValue() );
			return null;
		}

		return account;
	}
	/// <summary>
	/// Looks up an account by ID or, failing that, by name, and returns null after logging an
	/// error. With neither option given, isMandatory returns null silently; otherwise a single
	/// configured account is returned, and zero or several accounts produce an error.
	/// </summary>
	public BaseConnection FindAccountByNameOrId( CommandOption nameOption, CommandOption idOption, bool isMandatory = false )
	{
		BaseConnection account = null;

		if ( !nameOption.IsSpecified() && !idOption.IsSpecified() )
		{
			if ( isMandatory )
				return null;

			if ( EngineSettings.Instance.Accounts.Count == 1 )
				return EngineSettings.Instance.Accounts[ 0 ];

			MessageLog.WriteError( StringTable.h() );
			return null;
		}

		foreach ( var acc in EngineSettings.Instance.Accounts )
		{
			// The ID option takes precedence over the name. Its value is parsed with new Guid,
			// which throws FormatException for malformed text.
			if ( idOption.IsSpecified() )
			{

				if ( !acc.ID.Equals( new Guid( idOption.GetValue() ) ) )
					continue;

				account = acc;
				break;
			}
			else if ( string.Compare( acc.DisplayName, nameOption.GetValue(), true, System.Globalization.CultureInfo.CurrentUICulture ) == 0 )
			{
				account = acc;
				break;
			}
		}

		if ( account == null )
		{
			MessageLog.WriteError( StringTable.H(), idOption.IsSpecified() ? idOption.GetValue() : nameOption.GetValue() );
			return null;
		}

		return account;
	}

	public BaseConnection GetFirstAccount()
	{
		if ( !EditionInfo.ad() )
			throw new NotSupportedException();

		BaseConnection account = null;

		if ( EngineSettings.Instance.Accounts.Count == 0 )
		{
			MessageLog.WriteError( StringTable.G() );
			return null;
		}

		account = EngineSettings.Instance.Accounts[ 0 ];

		return account;
	}
	public PlanItems GetPlanItems( CommandOption removeOption, CommandOption addOption )
	{
		// A null or unspecified option contributes nothing. Both sets of values are then merged
		// into one PlanItems collection.
		var addArray = addOption != null && addOption.IsSpecified() ? addOption.GetValues() : null;
		var removeArray = removeOption != null && removeOption.IsSpecified() ? removeOption.GetValues() : null;

		return BuildPlanItems( removeArray, addArray );
	}

	private PlanItems BuildPlanItems( IEnumerable<string> firstItems, IEnumerable<string> secondItems )
	{
		// Duplicates are collapsed ignoring case, so "C:\Data" and "c:\data" produce a single
		// entry. Which of the two spellings is kept depends on which option listed it first.
		HashSet<string> items = new HashSet<string>( StringComparer.OrdinalIgnoreCase );

		if ( firstItems != null )
		{
			foreach ( var item in firstItems )
			{
				items.Add( item );
			}
		}

		if ( secondItems != null )
		{
			foreach ( var item in secondItems )
			{
				items.Add( item );
			}
		}

		PlanItems planItems = new PlanItems();

		foreach ( var item in items )
		{
			// Paths starting with the user-profile variable are kept unexpanded because they can't
			// be checked on disk. Existing folders and files are normalized, and anything else is
			// dropped with a warning.
			if ( item.StartsWith( HistoryPathHelper.UserProfileVariable, System.StringComparison.OrdinalIgnoreCase ) )
			{
				planItems.Add( item );
			}
			else if ( DirectoryHelper.Exists( item ) )
			{
				planItems.Add( PathNormalizer.Normalize( item ) );
			}
			else if ( FileHelper.Exists( item ) )
			{
				planItems.Add( PathNormalizer.Normalize( item ) );
			}
			else
			{
				MessageLog.WriteWarning( string.Format( StringTable.I(), item ) );
			}
		}

		return planItems;
	}
}

/// <summary>
/// Summary description for CommandBase.
/// </summary>
public abstract class CommandBase : ConnectionResolver
{
	public enum ToggleState
	{
		Disabled,
		Enabled
	}

	public enum AccountMode
	{
		Unknown,
		Mbs,
		Standard
	}

	protected CommandOption CommandWord;
	protected CommandOption HelpOption;

	protected CommandOption OutputFormatOption;

	protected CommandOption YesOption;

	protected CommandOption PlanTagOption;

	protected CommandOption MasterPasswordOption;

	protected CommandOption AccountNameOption;

	protected CommandOption AccountIdOption;

	protected CommandOption EncryptionPasswordOption;

	protected CommandOption PathOption;

	protected CommandOption ShareLoginOption;

	protected CommandOption SharePasswordOption;


	protected BackupSession StorageSession;

	protected TorbeRo.Backup.Engine.Cloud.Connection.BaseConnection TargetAccount;

	private OutputWriter outputWriter;

	/// <summary>
	/// Starts as Unknown and is filled in once by GetAccountMode, then reused for the lifetime of
	/// the command object.
	/// </summary>
	private AccountMode accountMode;


	/// <summary>
	/// The command-word option shared by every command; IsCommandSelected reads its value.
	/// </summary>
	private readonly CommandOption commandOption = new CommandOption( StringTable.U(), StringTable.u(), StringTable.V() );



	/// <summary>
	/// The command's option writer (its options, parser and help), created on first use.
	/// </summary>
	protected internal OutputWriter GetOutputWriter()
	{
		return outputWriter ?? ( outputWriter = new OutputWriter() );
	}

	/// <summary>
	/// Registers the format, yes and tag options as hidden. ParseArguments relies on
	/// OutputFormatOption from here, which stays null unless this method was called.
	/// </summary>
	protected internal void AddDefaultOptions()
	{
		GetOutputWriter().SetRequiredList( true );
		OutputFormatOption = new CommandOption( StringTable.i(), StringTable.J() );
		OutputFormatOption.SetVisible( false );
		GetOutputWriter().Add( OutputFormatOption );

		YesOption = new CommandOption( StringTable.j(), StringTable.K() );
		YesOption.SetVisible( false );
		GetOutputWriter().Add( YesOption );

		PlanTagOption = new CommandOption( StringTable.k(), StringTable.L() );
		PlanTagOption.SetVisible( false );
		GetOutputWriter().Add( PlanTagOption );
	}

	/// <summary>
	/// Returns false when the writer reports any parse error, after logging the error count. The
	/// format option must be attached before Parse is called.
	/// </summary>
	protected bool ParseArguments( string[] args )
	{
		GetOutputWriter().FormatOption = OutputFormatOption;
		GetOutputWriter().Parse( args );
		if ( GetOutputWriter().ErrorCount > 0 )
		{
			string sHelpText = string.Format( StringTable.l(), outputWriter.ErrorCount );
			MessageLog.WriteError( sHelpText );
			return false;
		}
		return true;
	}

	protected internal CommandOption GetCommandOption()
	{
		return
			commandOption;
	}

	protected internal bool IsCommandSelected()
	{
		if ( !commandOption.IsSpecified() )
			return false;

		// The comparison ignores case under the invariant culture, so the result does not depend
		// on the user's locale.
		return commandOption.GetValue().Equals( StringTable.M(), StringComparison.InvariantCultureIgnoreCase );
	}

	public AccountMode GetAccountMode()
	{
		// Scans all accounts on the first call. Any account with cloud type s3 makes the mode Mbs;
		// otherwise, including when there are no accounts, it is Standard.
		if ( accountMode == AccountMode.Unknown )
		{
			foreach ( var con in EngineSettings.Instance.Accounts )
			{
				var type = con.GetSettings().CloudType;
				if ( type == TorbeRo.Base.CloudType.s3 )
				{
					accountMode = AccountMode.Mbs;
					return accountMode;
				}
			}

			accountMode = AccountMode.Standard;
		}
		return accountMode;
	}

	public void WriteFormatted( string format, params object[] args )
	{
		WriteMessage( string.Format( format, args ) );
	}
	public void WriteMessage( string message )
	{
		CommandConsole.WriteMessage( IsCommandSelected(), message );
	}

	public void WriteUsage()
	{
		CommandConsole.WriteMessage( StringTable.m() );
	}

	/// <summary>
	/// Suppressed entirely in structured (JSON or similar) output mode so plain text does not
	/// corrupt the formatted result.
	/// </summary>
	public void WriteOutput( string text )
	{
		if ( CommandContext.IsStructuredOutput )
			return;

		CommandConsole.WriteText( text );
	}

	public int GetCursorTop()
	{
		return CommandConsole.CursorTop();
	}

	public int GetCursorLeft()
	{
		return CommandConsole.CursorLeft();
	}

	public void SetCursorPosition( int left, int top )
	{
		CommandConsole.SetCursorPosition( left, top );
	}

	public void ResetColor()
	{
		CommandConsole.ResetColor();
	}

	public string GetResultMessage()
	{
		if ( CommandContext.ErrorOutput.Errors.Count != 0 )
			return StringTable.N();
		else
			return StringTable.n();
	}

	/// <summary>
	/// In structured mode it serializes the collected errors with a result marker, writes them to
	/// standard output, and clears them so a later flush does not repeat them. In plain mode it
	/// does nothing.
	/// </summary>
	public static void FlushOutput()
	{
		if ( CommandContext.IsStructuredOutput )
		{
			CommandContext.ErrorOutput.Result = StringTable.O();

			CommandContext.OutputText = OutputFormatter<ErrorOutputObject>.GetString( CommandContext.ErrorOutput, CommandContext.IsJsonFormat );

			CommandOutput.ToOutputContentType( CommandContext.IsJsonFormat, TorbeRo.Backup.CommandLine.Output.OutputType.StdOut );
			CommandOutput.ToOutput( CommandContext.OutputText, CommandContext.IsJsonFormat, TorbeRo.Backup.CommandLine.Output.OutputType.StdOut );
			CommandContext.ErrorOutput.Clear();
		}
	}

	/// <summary>
	/// Subclasses that override this should call the base to keep the command-word, master-password
	/// and help options registered.
	/// </summary>
	protected virtual void InitializeCommand()
	{
		GetOutputWriter().Add( this.GetCommandOption() );
		if ( UsesMasterPasswordOption() == true )
			AddMasterPasswordOption();

		AddHelpOption( StringTable.o() );
	}

	public static CommandOption CreateHelpOption( string description )
	{
		// The help option answers to its main name plus four aliases.
		CommandOption option = new CommandOption( StringTable.P(), description );
		option.GetAliases().Add( StringTable.p() );
		option.GetAliases().Add( StringTable.Q() );
		option.GetAliases().Add( StringTable.q() );
		option.GetAliases().Add( StringTable.R() );
		return option;
	}

	public void AddHelpOption( string description )
	{
		HelpOption = CreateHelpOption( description );
		GetOutputWriter().Add( HelpOption );
	}

	protected virtual bool CanExecute()
	{
		return VerifyMasterPassword();
	}

	protected virtual void OnBeforeExecute()
	{

	}

	protected virtual bool UsesMasterPasswordOption()
	{
		return true;
	}

	protected virtual bool AllowsEmptyArgs()
	{
		return false;
	}
	/// <summary>
	/// Each present shared option is removed and added again, so it is registered after the options
	/// the subclass added.
	/// </summary>
	protected void RemoveUsedOptions()
	{
		if ( GetOutputWriter().Options.Contains( this.GetCommandOption() ) )
		{
			GetOutputWriter().Remove( this.GetCommandOption() );
			GetOutputWriter().Add( this.GetCommandOption() );
		}
		if ( GetOutputWriter().Options.Contains( MasterPasswordOption ) )
		{
			GetOutputWriter().Remove( MasterPasswordOption );
			GetOutputWriter().Add( MasterPasswordOption );
		}

		if ( GetOutputWriter().Options.Contains( HelpOption ) )
		{
			GetOutputWriter().Remove( HelpOption );
			GetOutputWriter().Add( HelpOption );
		}
	}

	/// <summary>
	/// The order matters: options must exist before parsing, and help handling must see parsed
	/// values. The master-password check runs last, right before OnExecute. When help or usage is
	/// printed, it returns without flushing structured output.
	/// </summary>
	public virtual void Run( string[] args )
	{
		GetOutputWriter().SetDescription( GetCommandName() );
		InitializeCommand();
		OnBeforeExecute();
		if ( !ParseArguments( args ) )
		{
			FlushOutput();
			return;
		}

		if ( HandleArguments( args ) )
			return;

		if ( !CanExecute() )
		{
			FlushOutput();
			return;
		}

		OnExecute();
	}

	protected virtual string GetCommandName()
	{
		return StringTable.r();
	}

	protected virtual void OnExecute()
	{

	}

	public void AddMasterPasswordOption()
	{
		MasterPasswordOption = new CommandOption( StringTable.S(), StringTable.s() );
		GetOutputWriter().Add( MasterPasswordOption );
	}

	public bool VerifyMasterPassword()
	{
		// The check applies only when a master password is set and the CLI is configured to
		// require it. In that case the option must be present and valid.
		if ( !string.IsNullOrEmpty( EngineSettings.Instance.MasterPassword ) && EngineSettings.Instance.UseMasterPasswordForCLI )
		{
			if ( MasterPasswordOption.IsSpecified() )
			{
				if ( !EngineSettings.Instance.IsMasterPasswordValid( MasterPasswordOption.GetValue() ) )
				{
					MessageLog.WriteError( StringTable.T() );
					return false;
				}
			}
			else
			{
				MessageLog.WriteError( StringTable.t() );
				return false;
			}
		}

		return true;
	}

	protected bool HandleArguments( string[] args )
	{
		return HandleEmptyArguments( args, true );
	}
	protected bool HandleEmptyArguments( string[] args, bool checkEmpty )
	{
		// Prints help and returns true, which stops the run, when the help option is given or when
		// arguments are empty, empty arguments aren't allowed and checkEmpty is true.
		if ( ( AllowsEmptyArgs() == false && args.Length == 0 && checkEmpty != false ) || ( HelpOption != null && HelpOption.IsSpecified() ) )
		{
			WriteOutput( outputWriter.GetHelpText() );
			return true;
		}
		return false;
	}


}
