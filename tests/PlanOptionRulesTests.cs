/*
 * Each test drives the plan create or edit command in this process with the given options and
 * reads back the plan stored under the name Docs. Saved starts from an empty plans folder so that
 * plan is only the one just saved. Refused checks that a bad set of options both reports the given
 * error and saves nothing. Tests of a second run, an edit or a rename depend on the plan an
 * earlier call in the same test saved.
 */
using System;
using System.IO;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Utils;
using TorbeRo.Base.Schedule;
using Xunit;

/// <summary>
/// The option rules the plan commands rest on: schedules, retention, encryption and filters, each
/// through the create command (or the edit command) and the plan it saves.
/// </summary>
public class PlanOptionRulesTests : PlanTest
{
	/// <summary>
	/// The plan the create command saves from these options, in a data folder with no other plan.
	/// </summary>
	private Plan Saved( params string[] args )
	{
		// Clearing the plans folder makes every call start fresh, so a test can call Saved several
		// times and each result reflects only its own options.
		if ( Directory.Exists( PlanManager.PlansFolder ) )
			Directory.Delete( PlanManager.PlansFolder, true );
		Create( Docs( args ) );
		return Stored<Plan>( "Docs" );
	}

	/// <summary>
	/// Checks both sides of a refusal: the output Create returns holds the error, and no Docs plan
	/// was stored.
	/// </summary>
	private void Refused( string error, params string[] args )
	{
		Assert.Contains( error, Create( Docs( args ) ) );
		Assert.Null( Stored<Plan>( "Docs" ) );
	}

	[Fact]
	public void WeeklyAndMonthlySchedulesTakeTheirDays()
	{
		// The weekday option's value names two days, and the saved schedule keeps them in Monday,
		// Friday order; the time 22:15 splits into hour 22, minute 15 and second 0.
		var schedule = Saved( "-CachedString251", "CachedString225", "-CachedString255", "22:15", "-CachedString261", "CachedString230CachedString234" ).Schedule;
		Assert.Equal( new[] { DayOfWeek.Monday, DayOfWeek.Friday }, schedule.WeekDays.ToArray() );
		Assert.Equal( new[] { 22, 15, 0 }, new[] { schedule.Hour, schedule.Minutes, schedule.Seconds } );
		// Without a weekday list, the weekly schedule falls back to all seven days.
		Assert.Equal( 7, Saved( "-CachedString251", "CachedString225", "-CachedString255", "1:00" ).Schedule.WeekDays.Count );

		// For the monthly schedule, the day-of-week and week-number values become Wednesday and
		// Last, and the trailing 2 becomes RepeatEvery.
		schedule = Saved( "-CachedString251", "CachedString226", "-CachedString255", "1:00", "-CachedString261", "CachedString232CachedString235",
			"-CachedString263", "cachedstring241", "-CachedString276", "2" ).Schedule;
		Assert.Equal( RecurType.Monthly, schedule.RecurType );
		Assert.Equal( DayOfWeek.Wednesday, schedule.DayOfWeek );
		Assert.Equal( WeekNumber.Last, schedule.WeekNumber );
		Assert.Equal( 2, schedule.RepeatEvery );
	}

	[Fact]
	public void RepeatingWithinADayKeepsItsPeriodInMinutes()
	{
		// A repeat value of 2 with this unit is stored as a 120-minute DailyRecurrencePeriod, and
		// the from and till times split into hours and minutes.
		var schedule = Saved( "-CachedString251", "CachedString224", "-CachedString271", "CachedString220", "-CachedString274", "2",
			"-CachedString266", "08:00", "-CachedString269", "18:30" ).Schedule;
		Assert.True( schedule.DailyRecurrence );
		Assert.Equal( 120, schedule.DailyRecurrencePeriod );
		Assert.Equal( new[] { 8, 0, 18, 30 }, new[] { schedule.DailyFromHour, schedule.DailyFromMinutes, schedule.DailyTillHour, schedule.DailyTillMinutes } );

		// With the other unit, 15 stays 15 minutes.
		Assert.Equal( 15, Saved( "-CachedString251", "CachedString224", "-CachedString271", "CachedString221", "-CachedString274", "15" ).Schedule.DailyRecurrencePeriod );
		// Giving only a start time makes the window end at 23:59.
		schedule = Saved( "-CachedString251", "CachedString224", "-CachedString271", "CachedString221", "-CachedString274", "15", "-CachedString266", "08:00" ).Schedule;
		Assert.Equal( new[] { 8, 0, 23, 59 }, new[] { schedule.DailyFromHour, schedule.DailyFromMinutes, schedule.DailyTillHour, schedule.DailyTillMinutes } );
		Assert.True( Saved( "-CachedString251", "CachedString217" ).Schedule.Enabled );
		// With no schedule options the saved schedule is disabled.
		Assert.False( Saved().Schedule.Enabled );
	}

	[Theory]
	[InlineData( "CachedString219", "-CachedString251", "CachedString224" )]
	[InlineData( "CachedString222", "-CachedString251", "CachedString224", "-CachedString271", "weeks", "-CachedString274", "2" )]
	[InlineData( "CachedString223", "-CachedString251", "CachedString224", "-CachedString271", "CachedString221", "-CachedString274", "0" )]
	[InlineData( "CachedString245", "-CachedString251", "CachedString228", "-CachedString255", "1:00", "-CachedString258", "32" )]
	[InlineData( "CachedString242", "-CachedString251", "CachedString228", "-CachedString255", "1:00" )]
	[InlineData( "CachedString246", "-CachedString251", "CachedString224", "-CachedString255", "1:00", "-CachedString276", "0" )]
	[InlineData( "CachedString247", "-CachedString180", "90" )]
	public void BadScheduleInputSavesNoPlan( string error, params string[] args )
	{
		// Each row pairs the error text expected in the output with options the create command
		// must refuse, so no plan may be saved.
		Refused( error, args );
	}

	[Fact]
	public void TheForceFullScheduleTakesTheSecondUseOfAScheduleOption()
	{
		// The first use of the schedule options fills Schedule; the second, here monthly at 23:00,
		// fills ForceFullSchedule.
		var plan = Saved( "-CachedString251", "CachedString224", "-CachedString255", "10:00", "-CachedString251", "CachedString226", "-CachedString255", "23:00" );
		Assert.Equal( RecurType.Daily, plan.Schedule.RecurType );
		Assert.Equal( RecurType.Monthly, plan.ForceFullSchedule.RecurType );
		Assert.Equal( 23, plan.ForceFullSchedule.Hour );

		// The edit turns off only the force-full schedule; the main schedule stays enabled.
		Edit( "-CachedString169", "Docs", "/disableForceFullSchedule" );
		Assert.False( Stored<Plan>( "Docs" ).ForceFullSchedule.Enabled );
		Assert.True( Stored<Plan>( "Docs" ).Schedule.Enabled );
	}

	[Fact]
	public void RetentionUsesTheDefaultsUnlessAgeOrVersionsAreGiven()
	{
		Assert.True( Saved().RetentionUseDefaultSettings );
		var plan = Saved( "-RetentionByAgeOptionName", "1.12:00:00", "-DeleteLastVersionOptionName", "yes" );
		Assert.False( plan.RetentionUseDefaultSettings );
		Assert.Equal( TimeSpan.FromHours( 36 ), plan.RetentionTime );
		Assert.False( plan.RetentionDeleteLastVersion );
		Assert.True( Saved( "-RetentionVersionsOptionName", "2", "-UseDefaultRetentionOptionName", "yes" ).RetentionUseDefaultSettings );

		plan = Saved( "-RetentionByAgeOptionName", "never", "-RetentionVersionsOptionName", "many", "-DeleteLastVersionOptionName", "no" );
		Assert.Contains( "Invalid value 'many' for option RetentionVersionsOptionName", Output );
		Assert.Equal( new[] { TimeSpan.Zero, TimeSpan.Zero }, new[] { plan.RetentionTime, plan.RetentionDelay } );
		Assert.Equal( 0, plan.RetentionNumberOfVersions );
		Assert.True( plan.RetentionDeleteLastVersion );
	}

	[Fact]
	public void EncryptionNeedsAKnownAlgorithmAndTheEditCanTurnItOff()
	{
		// An unknown algorithm is reported in the output, yet the plan is still saved, with
		// encryption off and algorithm None.
		var plan = Saved( "-CachedString657", "AES256", "-CachedString660", "secret" );
		Assert.Contains( "InvalidEncryptionAlgorithm", Output );
		Assert.False( plan.UseEncryption );
		Assert.Equal( TorbeRo.Base.Encryption.EncryptionAlgorithm.None, plan.EncryptionAlgorithm );

		// Encryption is switched on directly on the stored plan, so the following edit has
		// something to turn off.
		plan.UseEncryption = true;
		plan.EncryptionPassword = "secret";
		PlanManager.SavePlan( plan, false );
		Edit( "-CachedString169", "Docs", "-CachedString672" );
		Assert.False( Stored<Plan>( "Docs" ).UseEncryption );
	}

	[Fact]
	public void FiltersAreEitherIncludedOrExcludedAndAnEditReplacesThem()
	{
		// Include and exclude filters given together are refused.
		Refused( "CachedString431", "-CachedString421", "*.doc", "-CachedString423", "*.tmp" );
		// A repeated include option collects every pattern in the order given.
		var plan = Saved( "-CachedString421", "*.doc", "-CachedString421", "*.xls", "-CachedString416", "no" );
		Assert.Equal( FilterTypes.Include, plan.BackupFilter.FilterType );
		Assert.Equal( new[] { "*.doc", "*.xls" }, plan.BackupFilter.Filters );
		Assert.True( plan.BackupFilter.IncludeSystemAndHidden );

		// Giving an exclude filter in the edit replaces the include list entirely, so only *.tmp
		// remains.
		Edit( "-CachedString169", "Docs", "-CachedString423", "*.tmp" );
		plan = Stored<Plan>( "Docs" );
		Assert.Equal( FilterTypes.Exclude, plan.BackupFilter.FilterType );
		Assert.Equal( new[] { "*.tmp" }, plan.BackupFilter.Filters );
	}

	[Fact]
	public void DeletedFilesAreKeptOrDeletedAfterSomeDaysButNotBoth()
	{
		// Keeping deleted data and deleting it after some days are mutually exclusive, so the pair
		// is refused.
		Refused( "CachedString433", "-CachedString427", "yes", "-CachedString408", "1" );
		// A days value alone turns on deletion of versions 7 days after the file is deleted
		// locally.
		var plan = Saved( "-CachedString408", "7" );
		Assert.True( plan.DeleteCloudVersionIfDeletedLocally );
		Assert.Equal( 7, plan.DeleteIfDeletedLocallyAfter );

		// Turning on keeping deleted data in an edit prints a message and switches off the
		// delete-after-days setting.
		Edit( "-CachedString169", "Docs", "-CachedString427", "yes" );
		Assert.Contains( "CachedString438", Output );
		plan = Stored<Plan>( "Docs" );
		Assert.True( plan.SaveDeletedDataInCloud );
		Assert.False( plan.DeleteCloudVersionIfDeletedLocally );
	}

	[Fact]
	public void APlanNeedsANameItemsAndAnAccountOfItsKind()
	{
		// Only this account is set up, and the plans below are checked against it.
		Account( new SGConnection(), "Managed" );
		// Create is refused when the name is missing, and again when the items are missing.
		Assert.Contains( "CachedString182", Create( "-CachedString397", Source ) );
		Assert.Contains( "CachedString432", Create( "-CachedString169", "Docs" ) );
		Refused( "StorageClassNotSupported", "-StorageClassOptionName", "GlacierName" );
		// Even with a name and items, this create saves no plan and leaves exactly the error entry
		// listed below.
		Create( "-CachedString169", "Docs", "-CachedString397", Source );
		Assert.Equal( new[] { "h" }, CommandContext.ErrorOutput.Errors );
		Assert.Null( Stored<Plan>( "Docs" ) );
	}

	[Fact]
	public void NotificationsNeedTheEngineMailAddress()
	{
		// While the engine has no mail address, the notification option leaves Notification null
		// and prints a message.
		Assert.Null( Saved( "-CachedString198", "CachedString212" ).Notification );
		Assert.Contains( "CachedString214", Output );
		EngineSettings.Instance.NotificationSettings.Email = "ops@example.com";
		var plan = Saved( "-CachedString198", "CachedString213", "-CachedString205", "yes", "-CachedString207", "CachedString212" );
		Assert.True( plan.Notification.SendNotification && plan.Notification.OnlyOnFailure && plan.Notification.GenerateReport );
		// Renaming the plan through an edit keeps its notification settings.
		Edit( "-CachedString169", "Docs", "-CachedString176", "Renamed" );
		Assert.True( Stored<Plan>( "Renamed" ).Notification.SendNotification );
		Assert.True( plan.WindowsEventLogNotification.SendNotification );
		Assert.False( plan.WindowsEventLogNotification.OnlyOnFailure );
	}
}
