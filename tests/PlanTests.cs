/*
 * Runs the plan commands as Main would. Each helper resets CommandContext, makes PlanManager
 * reread plans from disk, and clears the captured console text. It then builds the command, calls
 * CreateCommandWord before Run, and returns Output. The PlanTest constructor makes a source folder
 * holding a cache subfolder and a.txt, and registers a file-system account named Local. Account
 * saves every new account straight to the engine settings so that later runs can see it. Stored
 * rereads plans before each lookup, so the assertions check what was persisted rather than objects
 * still held in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Plan.VM;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Status.Monitoring;
using TorbeRo.Base.Schedule;
using TorbeRo.S3Client.S3;
using Xunit;

/// <summary>
/// The plan commands' tests: each command is run as Main creates and calls it, every run as if in a
/// process of its own (plans read again from the data folder, output mode reset).
/// </summary>
public abstract class PlanTest : CommandTest
{
	protected readonly string Source;

	protected PlanTest()
	{
		Source = Folder( "src" );
		// The cache subfolder is used as an excluded folder, and a.txt as a single-file item.
		Directory.CreateDirectory( Path.Combine( Source, "cache" ) );
		File.WriteAllText( Path.Combine( Source, "a.txt" ), "a" );
		Account( new FileSystemConnection { Path = Folder( "dest" ) }, "Local" );
	}

	/// <summary>
	/// Sets the display name that commands use to pick the account, adds the account to the
	/// settings and saves them at once. The account is returned so that a test can use its ID.
	/// </summary>
	protected T Account<T>( T account, string name ) where T : BaseConnection
	{
		account.DisplayName = name;
		EngineSettings.Instance.UpdateAccounts( account, false );
		EngineSettings.Save( false );
		return account;
	}

	/// <summary>
	/// Starts a run as a new process would: structured output off, errors cleared, plans read again.
	/// </summary>
	protected string Fresh()
	{
		CommandContext.IsStructuredOutput = false;
		CommandContext.IsJsonFormat = false;
		CommandContext.ErrorOutput.Clear();
		// The reload message makes PlanManager read plans again, as a new process would.
		PlanManager.SendMessage( new SystemMessage( "reload", CallBackEventTypes.PlanChanged, false ) );
		// Clearing the builder leaves Output holding only this run's text. Loops that check
		// several runs must therefore add up Output after each one.
		Console_.GetStringBuilder().Clear();
		return Output;
	}

	protected string Create( params string[] args )
	{
		Fresh();
		var command = new PlanCommandBase();
		command.CreateCommandWord();
		command.Run( args );
		return Output;
	}

	protected string Edit( params string[] args )
	{
		Fresh();
		var command = new SavePlanCommand();
		command.CreateCommandWord();
		command.Run( args );
		return Output;
	}

	protected string Details( params string[] args )
	{
		Fresh();
		var command = new PlanDetailsWriter();
		command.CreateCommandWord();
		command.Run( args );
		return Output;
	}

	/// <summary>
	/// The stored plan of that name, as a new run reads it from the data folder.
	/// </summary>
	protected T Stored<T>( string name ) where T : BasePlan
	{
		// FindPlan accepts a name or an ID string; tests look plans up both ways. A missing plan
		// gives null and the cast lets it through, but a plan of another kind throws.
		PlanManager.SendMessage( new SystemMessage( "reload", CallBackEventTypes.PlanChanged, false ) );
		return (T)PlanManager.FindPlan( name );
	}

	protected string[] Docs( params string[] more )
	{
		// These are the base arguments for a plan named Docs on Local with Source as its item.
		// Extra arguments are appended, so a repeated option adds another value.
		return new[] { "-CachedString169", "Docs", "-VerifyOptionName", "Local", "-CachedString397", Source }.Concat( more ).ToArray();
	}
}

public class PlanTests : PlanTest
{
	[Fact]
	public void CreatesTwoPlansThatASecondRunReadsBack()
	{
		Account( new SGConnection(), "Managed" );
		var amazon = Account( new S3Connection { Bucket = "b1" }, "Amazon" );
		// Docs sets no notification option and keeps SendNotification false even with this address
		// set. Cloud passes CachedString198 and ends up with it true.
		EngineSettings.Instance.NotificationSettings.Email = "ops@example.com";
		var missing = Path.Combine( DataFolder, "missing" );

		// Option pairs fill schedules in order. The first pair gives a daily Schedule at 10:30,
		// and the second gives a weekly ForceFullSchedule at 22:00 on all 7 weekdays. "2:30"
		// becomes a StopAfter of 2 h 30 min, and the retention values become 30 days, 3 versions
		// and a 7-day delay.
		var output = Create( Docs( "-CachedString397", missing, "-CachedString423", "*.tmp", "-CachedString423", "*.bak",
			"-CachedString419", Path.Combine( Source, "cache" ), "-CopyOptionName", "yes",
			"-CachedString251", "CachedString224", "-CachedString255", "10:30",
			"-CachedString251", "CachedString225", "-CachedString255", "22:00",
			"-RetentionByAgeOptionName", "30", "-RetentionVersionsOptionName", "3", "-RetentionDelayOptionName", "7",
			"-CachedString184", "/bin/true", "-CachedString191", "/bin/echo done", "-CachedString194", "yes",
			"-CachedString207", "CachedString213", "-CachedString180", "2:30" ) );
		Assert.Contains( "CachedString357", output );
		// The missing folder passed as a second item is not stored, because only Source is kept.
		// Exactly one warning is recorded.
		Assert.Equal( new[] { "I" }, CommandContext.ErrorOutput.Warnings );

		// This plan picks its account by ID instead of by name. "NoDeleteValue" becomes
		// int.MaxValue versions, "not a date" leaves BackupOnlyAfterUTC at DateTime.MinValue, and
		// "-i json" switches the output to JSON.
		output = Create( "-CachedString169", "Cloud", "-CachedString666", amazon.ID.ToString(), "-CachedString117", Path.Combine( Source, "a.txt" ),
			"-CachedString421", "*.doc", "-StorageClassOptionName", "StandardIaName", "-CachedString663", "yes",
			"-CachedString251", "CachedString228", "-CachedString255", "01:00", "-CachedString258", "15",
			"-RetentionVersionsOptionName", "NoDeleteValue", "-CachedString198", "CachedString212", "-CachedString202", "Nightly",
			"-SavePlanInCloudOptionName", "yes", "-CachedString414", "not a date", "-i", "json" );
		// The ID is read from the stored plan so the test can check that the JSON result names it.
		var cloudId = Stored<Plan>( "Cloud" ).ID;
		Assert.Contains( "\"Id\":\"" + cloudId + "\"", output );
		Assert.Contains( "CachedString455", output );

		var docs = Stored<Plan>( "Docs" );
		Assert.Equal( new[] { Source }, docs.Items.Select( i => i.Path ) );
		Assert.Equal( TorbeRo.Backup.Engine.Utils.FilterTypes.Exclude, docs.BackupFilter.FilterType );
		Assert.Equal( new[] { "*.tmp", "*.bak" }, docs.BackupFilter.Filters );
		Assert.Equal( new[] { Path.Combine( Source, "cache" ) }, docs.ExcludeFodlerList );
		Assert.True( docs.UseCompression );
		Assert.Equal( new[] { true, true }, new[] { docs.Schedule.Enabled, docs.ForceFullSchedule.Enabled } );
		Assert.Equal( new[] { RecurType.Daily, RecurType.Weekly }, new[] { docs.Schedule.RecurType, docs.ForceFullSchedule.RecurType } );
		Assert.Equal( new[] { 10, 30, 22 }, new[] { docs.Schedule.Hour, docs.Schedule.Minutes, docs.ForceFullSchedule.Hour } );
		Assert.Equal( 7, docs.ForceFullSchedule.WeekDays.Count );
		Assert.Equal( new TimeSpan( 2, 30, 0 ), docs.Schedule.StopAfter );
		Assert.Equal( new[] { TimeSpan.FromDays( 30 ), TimeSpan.FromDays( 7 ) }, new[] { docs.RetentionTime, docs.RetentionDelay } );
		Assert.Equal( 3, docs.RetentionNumberOfVersions );
		Assert.False( docs.RetentionUseDefaultSettings );
		Assert.Equal( "/bin/true", docs.Actions.Pre.FullCommandLine );
		Assert.True( docs.Actions.Pre.TerminateOnFailure );
		Assert.True( docs.Actions.Post.Enabled && docs.Actions.Post.RunOnBackupFailure );
		Assert.True( docs.WindowsEventLogNotification.SendNotification && docs.WindowsEventLogNotification.OnlyOnFailure );
		Assert.False( docs.Notification.SendNotification );

		var cloud = Stored<Plan>( "Cloud" );
		Assert.Equal( amazon.ID, cloud.ConnectionID );
		Assert.Equal( TorbeRo.Backup.Engine.Utils.FilterTypes.Include, cloud.BackupFilter.FilterType );
		Assert.Equal( StorageClass.STANDARD_IA, cloud.StorageClass );
		Assert.True( cloud.UseServerSideEncryption && cloud.SavePlanInCloud );
		Assert.Equal( RecurType.DayOfMonth, cloud.Schedule.RecurType );
		Assert.Equal( 15, cloud.Schedule.DayOfMonth );
		Assert.Equal( int.MaxValue, cloud.RetentionNumberOfVersions );
		Assert.True( cloud.Notification.SendNotification );
		Assert.Equal( "Nightly", cloud.Notification.Subject );
		Assert.Equal( DateTime.MinValue, cloud.BackupOnlyAfterUTC );

		output = Details( "-PlanIdOption", cloudId.ToString(), "-i", "json" );
		Assert.Contains( "\"Type\":\"Plan\"", output );
		Assert.Contains( "\"Name\":\"Cloud\"", output );
		Assert.Contains( "\"Filters\":[\"*.doc\"]", output );
	}

	[Fact]
	public void CopiesAPlanUnderANewName()
	{
		Create( Docs( "-CachedString423", "*.tmp", "-RetentionVersionsOptionName", "4" ) );
		// The source plan is named in lowercase and is still found. The copy gets its own items
		// and a new ID, and keeps the filter and retention of Docs.
		Create( "-CachedString169", "Copy", "-CachedString171", "docs", "-VerifyOptionName", "Local", "-CachedString397", Source, "-CachedString397", Folder( "more" ) );
		var copy = Stored<Plan>( "Copy" );
		Assert.Equal( new[] { Source, Folder( "more" ) }, copy.Items.Select( i => i.Path ) );
		Assert.NotEqual( Stored<Plan>( "Docs" ).ID, copy.ID );
		Assert.Equal( new[] { "*.tmp" }, copy.BackupFilter.Filters );
		Assert.Equal( 4, copy.RetentionNumberOfVersions );

		// Copying from a plan that does not exist prints CachedString356 and stores nothing.
		Assert.Contains( "CachedString356", Create( "-CachedString169", "X", "-CachedString171", "Nope", "-CachedString397", Source ) );
		Assert.Null( Stored<Plan>( "X" ) );
	}

	[Fact]
	public void EditsAPlanFoundByNameOrId()
	{
		Create( Docs( "-CachedString423", "*.tmp", "-CachedString251", "CachedString224", "-CachedString255", "10:30" ) );
		var id = Stored<Plan>( "Docs" ).ID;

		// "docs" finds the plan whatever its case. -CachedString670 takes no value and turns the
		// schedule off, and -CachedString167 adds an excluded item.
		var output = Edit( "-CachedString169", "docs", "-CachedString176", "Documents", "-CachedString421", "*.docx",
			"-RetentionVersionsOptionName", "5", "-CachedString670", "-CachedString167", Path.Combine( Source, "cache" ) );
		Assert.Contains( "Plan name will be set to: Documents", output );
		// The plan is looked up by ID because the rename has replaced its old name.
		var plan = Stored<Plan>( id.ToString() );
		Assert.Equal( "Documents", plan.Name );
		Assert.Equal( new[] { "*.docx" }, plan.BackupFilter.Filters );
		Assert.Equal( 5, plan.RetentionNumberOfVersions );
		Assert.False( plan.Schedule.Enabled );
		Assert.Equal( new[] { Path.Combine( Source, "cache" ) }, plan.ExcludedItems.Select( i => i.Path ) );

		Edit( "-CachedString174", id.ToString(), "-CopyOptionName", "yes" );
		Assert.True( Stored<Plan>( "Documents" ).UseCompression );

		// After the rename the old name no longer resolves, and a text that is not an ID is not
		// found either. The final check shows that neither failed edit changed the plan.
		Assert.Contains( "Uplug plan is not found: Docs", Edit( "-CachedString169", "Docs", "-CachedString176", "Other" ) );
		Assert.Contains( "Uplug plan is not found: no id", Edit( "-CachedString174", "no id", "-CachedString176", "Other" ) );
		Assert.Equal( "Documents", Stored<Plan>( id.ToString() ).Name );
	}

	[Fact]
	public void BackupPlanCommandRefusesWhatIsNoStoredBackupPlan()
	{
		// A restore plan saved directly gives a name that exists but is the wrong kind. Only the
		// message from the last run, "Back", survives in Output.
		PlanManager.SavePlan( new RestorePlan { Name = "Back" }, false );
		foreach ( var name in new[] { "Nope", "Back" } )
		{
			Fresh();
			var command = new BackupPlanCommand();
			command.CreateCommandWord();
			command.Run( new[] { "-plan", name } );
		}
		Assert.Contains( "Not a backup plan: Back", Output );
	}

	[Fact]
	public void BackupPlanCommandTellsHowTheRunEnded()
	{
		Create( Docs() );
		// The accounts are cleared in memory only, so the plan's ConnectionID matches no account.
		// The run still reports how it ended with zero files, and adds a failure line.
		EngineSettings.Instance.Accounts.Clear();
		Fresh();
		var command = new BackupPlanCommand();
		command.CreateCommandWord();
		command.Run( new[] { "-plan", "Docs" } );

		Assert.Contains( "The run of backup plan Docs has ended: 0 files backed up", Output );
		Assert.Contains( "The run of backup plan Docs failed: The plan's account no longer exists.", Output );
	}

	[Fact]
	public void DeletesAPlanByNameOrId()
	{
		Create( Docs() );
		Create( "-CachedString169", "Other", "-CachedString397", Source );
		var other = Stored<Plan>( "Other" ).ID;
		var output = string.Empty;
		// The runs delete by an uppercase name, then by ID in JSON, and then try the first name
		// again. That last run finds nothing because "DOCS" already matched Docs.
		foreach ( var args in new[] { new[] { "-name", "DOCS" }, new[] { "-id", other.ToString(), "-i", "json" }, new[] { "-name", "Docs" } } )
		{
			Fresh();
			var command = new DeleteBackupPlanCommand();
			command.CreateCommandWord();
			command.Run( args );
			output += Output;
		}
		Assert.Contains( "Successfully deleted: DOCS", output );
		Assert.Contains( "\"Result\":\"n\"", output );
		Assert.Contains( "Plan not found: Docs", output );
		// Both plans are gone, so no plan file remains in the folder.
		Assert.Empty( Directory.GetFiles( PlanManager.PlansFolder ) );
	}

	[Fact]
	public void ListsPlansWithTheirStatus()
	{
		Create( Docs() );
		Create( "-CachedString169", "Other", "-CachedString397", Source );
		// Only Other gets a saved status (Failed). Docs never ran, and the listing shows a
		// different result for it.
		new PlanStatus( Stored<Plan>( "Other" ).ID ).SaveAlways( ExecutionStatus.Failed );
		var output = string.Empty;
		foreach ( var args in new[] { new[] { "-ab", "-i", "json" }, new[] { "-CachedString410", "Nope" } } )
		{
			Fresh();
			var command = new PlanManagementCommand();
			command.CreateCommandWord();
			command.Run( args );
			output += Output;
		}
		Assert.Contains( "\"Name\":\"Docs\",\"Result\":\"nr\"", output );
		Assert.Contains( "\"Name\":\"Other\",\"Result\":\"Failed\"", output );
		Assert.Contains( "nT", output );
	}

	[Fact]
	public void SavesAllPlansIntoOneFile()
	{
		Create( Docs() );
		PlanManager.SavePlan( new RestorePlan { Name = "Back" }, false );
		var file = Path.Combine( DataFolder, "all.xml" );
		// The file is written twice, with and without -PI. Output keeps only the second run's
		// text.
		foreach ( var args in new[] { new[] { "-CachedString397", file, "-PI" }, new[] { "-CachedString397", file } } )
		{
			Fresh();
			var command = new SavePlansTask();
			command.CreateCommandWord();
			command.Run( args );
		}
		Assert.Contains( "PJ", Output );
		var document = new XmlDocument();
		document.Load( file );
		Assert.Equal( "true", document.DocumentElement.GetAttribute( "closeConnections" ) );
		// Each child element of the root is turned back into a plan, which proves the file holds
		// one whole plan per element.
		var plans = document.DocumentElement.ChildNodes.Cast<XmlNode>().Select( node => PlanManager.CreatePlan( node.OuterXml, false ) ).ToList();
		Assert.Equal( new[] { "Back", "Docs" }, plans.Select( p => p.Name ).OrderBy( n => n ) );
		Assert.IsType<RestorePlan>( plans.Single( p => p.Name == "Back" ) );
	}

	[Fact]
	public void ShowsTheDetailsOfEveryPlanKind()
	{
		var amazon = Account( new S3Connection { Bucket = "b1" }, "Amazon" );
		var azure = Account( new AzureConnection(), "Azure" );
		var google = Account( new GoogleConnection(), "Google" );
		// This is one plan of each kind, each with enough fields set to reach the branch of the
		// details writer that shows it.
		BasePlan[] plans =
		{
			new BackupDatabasePlan { InstanceName = "SQL1", Databases = { "db1" }, DatabaseSelectionType = DatabaseSelectionType.SelectDatabases },
			new BackupDiskImagePlan { BlockSize = 1024 },
			new TorbeRo.Backup.Engine.Plan.Exchange.BackupExchangePlan { ExchangeVersion = "2016" },
			new BackupPostgreSQLPlan(),
			new TorbeRo.Backup.Engine.WindowsServer.BackupSystemImagePlan { BackupTarget = "E:" },
			new BackupVirtualMachinesESXiPlan { Host = "esx", VirtualMachines = { "vm1" } },
			new BackupVirtualMachinesHyperVPlan { Host = "hv", VMBackupType = VMBackupTypes.AllVMs },
			new RestoreDiskImagePlan { DiskImageRestoreType = DiskImageRestoreTypeEnum.TordaFenDiskImage, DiskImageFileFormat = "VHDX" },
			new RestoreDiskImagePlan { DiskImageRestoreType = DiskImageRestoreTypeEnum.EC2, RestoreToEC2 = new RestoreToEC2Args { EC2RestoreType = RestoreToEC2Args.EC2RestoreTypeEnum.Instance, EC2ConnectionId = amazon.ID, RegionName = "eu-west-1", InstanceType = "t2_micro" } },
			new RestoreDiskImagePlan { DiskImageRestoreType = DiskImageRestoreTypeEnum.AzureCreateNewVM, RestoreToAzure = new RestoreToAzureArgs { AzureVMConnectionID = azure.ID, InstanceName = "vm" } },
			new RestoreDiskImagePlan { DiskImageRestoreType = DiskImageRestoreTypeEnum.GCE, RestoreToGCE = new RestoreToGCEArgs { GCEConnectionId = google.ID, Zone = "europe-west1-b" },
				RestoreToGCETemporaryInstance = new RestoreToGCEArgs { Zone = "europe-west1-c", OsImageFamily = "debian-11" } },
			new RestorePlan { Items = { "/a" } },
			new RestoreDatabaseFilesPlan { DatabaseRestores = { new RestoreDatabase { InstanceName = "SQL1", DatabaseName = "db1" } } },
			new RestoreDatabasePlan { DestinationInstanceName = "SQL2" },
			new HyperVRestorePlan { VirtualMachines = { new RestoreVirtualMachineItem { HostName = "h", NewVMName = "n" } } },
			new VmFileLevelRestorePlan { Items = { "/x" } },
			new ConsistencyCheckPlan()
		};
		// The plans are named k0, k1 and so on, all on the account named Amazon. Index 8 is the
		// EC2 restore, 9 the Azure restore and 10 the GCE restore.
		for ( int i = 0; i < plans.Length; i++ )
		{
			plans[ i ].Name = "k" + i;
			plans[ i ].ConnectionID = amazon.ID;
			PlanManager.SavePlan( plans[ i ], false );
		}
		for ( int i = 0; i < plans.Length; i++ )
		{
			var text = Details( "-PlanNameOption", "k" + i );
			// Only index 3, the PostgreSQL plan, is expected to print NotYetImplemented instead of
			// PlanName.
			Assert.Contains( i == 3 ? "NotYetImplemented" : "PlanName", text );
			Assert.Contains( "NoEmailNotificationSet", text );
			// In JSON output the Type field equals the plan's runtime class name.
			Assert.Contains( "\"Type\":\"" + plans[ i ].GetType().Name + "\"", Details( "-PlanNameOption", "k" + i, "-i", "json" ) );
		}
		var ec2 = Details( "-PlanNameOption", "k8" );
		Assert.Contains( "RestoreAsInstanceFormat", ec2 );
		Assert.DoesNotContain( "RegionLookupErrorFormat", ec2 );
		Assert.Contains( "CachedString628", Details( "-PlanNameOption", "k9" ) );
		// Removing the Azure account in memory changes what the details say for k9, from
		// CachedString628 to CachedString631.
		EngineSettings.Instance.Accounts.Remove( azure );
		Assert.Contains( "CachedString631", Details( "-PlanNameOption", "k9" ) );
		var gce = Details( "-PlanNameOption", "k10" );
		Assert.Contains( "Restore GCE new disk new instance: al", gce );
		Assert.Contains( "Gce zone: europe-west1-b", gce );
		Assert.Contains( "Temporary instance os image family: debian-11", gce );

		// An unknown name and a text that is not an ID both give PlanNotFound.
		Assert.Contains( "PlanNotFound", Details( "-PlanNameOption", "Nope" ) );
		Assert.Contains( "PlanNotFound", Details( "-PlanIdOption", "no id" ) );
	}
}
