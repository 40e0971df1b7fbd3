/*
 * Runs remote restore through VersionCommand.ParseArguments against a RemoteManagementService
 * started in-process on a loopback port. The constructor first backs up Source with the "enc" plan
 * on Local. It then uses Serve to write a restore plan as "<ID>.xml" in the service folder.
 * RemoteRestore runs the command and returns the text of "<ID>.calls" from the same folder, which
 * lists the calls the service received. Tests switch the licence to the managed edition where
 * needed and check the restored files, the order of calls, the uploaded log and the failure mail.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.RemoteExecService;
using TorbeRo.Backup.Engine.WebService.MBS;
using Xunit;

/// <summary>
/// Remote restore (VersionCommand.ParseArguments, as Main and the unlicensed start call it) against
/// the remote management service's stand-in on 127.0.0.1, serving a restore plan of the backed-up
/// source.
/// </summary>
public class RemoteRestoreTests : BackupTest
{
	private readonly string serviceFolder;
	private readonly RemoteManagementService service;
	private readonly string address;
	private readonly RestorePlan plan;
	private readonly string target;

	public RemoteRestoreTests()
	{
		serviceFolder = Folder( "rm" );
		service = new RemoteManagementService( serviceFolder );
		address = Start( service );
		RunPlan( SavePlan( "enc", Local ) );
		target = Path.Combine( DataFolder, "restored" );
		// The restore goes to target rather than the original place, with the backup's password.
		// The Purge setting is why the last assertion of the first test finds no local plan left.
		plan = new RestorePlan { Name = "remote", ConnectionID = Local.ID, RestoreToOriginalLocation = false, Destination = target, EncryptionPassword = "secret", DeletePlan = DeletePlan.Purge };
		plan.Items.Add( Source );
		Serve( serviceFolder, plan );
	}

	/// <summary>
	/// Starts the service on a free port; its address.
	/// </summary>
	internal static string Start( RemoteManagementService service )
	{
		// Port 0 lets the system choose a free port. The listener is stopped straight away so that
		// the service can bind that port.
		var free = new TcpListener( IPAddress.Loopback, 0 );
		free.Start();
		int port = ( (IPEndPoint)free.LocalEndpoint ).Port;
		free.Stop();
		return service.Start( port );
	}

	internal static void Serve( string serviceFolder, BasePlan plan )
	{
		using ( var writer = new StringWriter() )
		{
			PlanManager.Serializer.Serialize( writer, plan );
			File.WriteAllText( Path.Combine( serviceFolder, plan.ID + ".xml" ), writer.ToString() );
		}
	}

	public override void Dispose()
	{
		// The service is disposed before the base cleanup runs.
		service.Dispose();
		base.Dispose();
	}

	private string RemoteRestore( params string[] more )
	{
		return RemoteRestore( serviceFolder, address, plan.ID, more );
	}

	/// <summary>
	/// Runs the remote restore of the plan that the service serves; the calls the service got.
	/// </summary>
	internal static string RemoteRestore( string serviceFolder, string address, Guid planId, params string[] more )
	{
		var command = new VersionCommand();
		command.CreateCommandWord();
		command.ParseArguments( new[] { "-PlanIdOption", planId.ToString(), "-UserOption", "u@x.example", "-PasswordOption", "pw", "-ServiceOption", address }.Concat( more ).ToArray() );
		string calls = Path.Combine( serviceFolder, planId + ".calls" );
		// The result is empty when the service got no call, as in the refused-licence test.
		return File.Exists( calls ) ? File.ReadAllText( calls ) : string.Empty;
	}

	internal static void Managed()
	{
		// Without this product ID the licence activation is refused, as the third test shows.
		LicenseData.Instance.DefaultProductID = "MANAGED";
		LicenseData.Instance.Save();
	}

	[Fact]
	public void InTheManagedEditionTheServicesPlanIsFetchedRunAndReported()
	{
		Managed();

		// A damaged account list is logged, and the restore goes on with the accounts there.
		string calls = RemoteRestore( "-AccountListOption", "damaged" );

		Assert.Equal( "alpha", File.ReadAllText( Path.Combine( target, "source", "a.txt" ) ) );
		Assert.Equal( "delta", File.ReadAllText( Path.Combine( target, "source", "sub", "d.txt" ) ) );
		Assert.Contains( "GetPlan", calls );
		Assert.Contains( "SetStatus Running", calls );
		// The status is set to Idle on one line, and SaveLog follows on the next, so the status is
		// reported before the log is saved.
		Assert.Matches( "SetStatus Idle [^\n]*\n[^\n]*SaveLog", calls );
		Assert.Contains( "Restored " + Path.Combine( target, "source", "a.txt" ), File.ReadAllText( Path.Combine( serviceFolder, plan.ID + ".log" ) ) );
		// No mail is written when the run succeeds.
		Assert.Empty( Directory.GetFiles( Folder( "Mail" ) ) );
		Assert.Null( PlanManager.FindPlan( plan.ID ) );
	}

	[Fact]
	public void TheAccountListAddsItsNewAccountsWithTheirSecretsAndTheRestoreRunsOnThem()
	{
		Managed();
		Cloud.SecretKey = "s3 secret";
		EngineSettings.Save( false );
		RunPlan( SavePlan( "cloud", Cloud ) );
		// The copied settings still hold Cloud with its secret and Local under its old name. The
		// account list is exported from this copy.
		string other = Path.Combine( Folder( "other" ), EngineSettings.SettingsFileName );
		File.Copy( EngineSettings.FileName, other );
		// After renaming Local and dropping Cloud, only the account list can supply Cloud. The
		// assertions show that Cloud is added with its secret while Local keeps "kept".
		Local.DisplayName = "kept";
		EngineSettings.Instance.Accounts.Remove( Cloud );
		EngineSettings.Save( false );
		plan.ConnectionID = Cloud.ID;
		Serve( serviceFolder, plan );

		RemoteRestore( "-AccountListOption", MBSWebHelper.ExportAccounts( other ) );

		Assert.Equal( File.ReadAllBytes( Path.Combine( Source, "b.log" ) ), File.ReadAllBytes( Path.Combine( target, "source", "b.log" ) ) );
		string settings = File.ReadAllText( EngineSettings.FileName );
		Assert.Contains( "<SecretKey>s3 secret</SecretKey>", settings );
		Assert.Contains( "<DisplayName>kept</DisplayName>", settings );
		Assert.DoesNotContain( "<DisplayName>local</DisplayName>", settings );
	}

	[Fact]
	public void TheRefusedLicenceActivationEndsTheRunWithTheFailureMail()
	{
		// Without Managed the licence activation is refused. The service gets no call, nothing is
		// restored, and a failure mail is written.
		string calls = RemoteRestore();

		Assert.Equal( string.Empty, calls );
		Assert.False( Directory.Exists( target ) );
		Assert.Contains( "ActivatingLicense", Output );
		Assert.Contains( "Subject: RestoreFailedReportNoPlanName", File.ReadAllText( Directory.GetFiles( Folder( "Mail" ) )[ 0 ] ) );
	}

	[Fact]
	public void ACancelledPlanIsNotFetched()
	{
		Managed();
		// The ".cancel" file makes the service report the plan as cancelled. The only recorded
		// call is IsPlanCancelled.
		File.WriteAllText( Path.Combine( serviceFolder, plan.ID + ".cancel" ), string.Empty );

		string calls = RemoteRestore();

		Assert.Equal( "IsPlanCancelled True" + Environment.NewLine, calls );
		Assert.Contains( "ExecutionCanceled", Output );
		Assert.False( Directory.Exists( target ) );
	}
}
