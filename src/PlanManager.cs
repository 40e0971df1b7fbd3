using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Status.Monitoring;

/// <summary>
/// The engine's plans, kept as one XML file each (named by plan ID) in the Plans folder of the
/// engine's data folder, and the sinks that engine events go to.
/// </summary>
public static class PlanManager
{
	internal static readonly XmlSerializer Serializer = new XmlSerializer( typeof( BasePlan ) );

	private static readonly List<SystemMessage> sinks = new List<SystemMessage>();
	private static List<BasePlan> plans;
	private static string plansLoadedFrom;

	public static string PlansFolder
	{
		get { return Path.Combine( EngineSettings.DefaultSettingsFolder, "Plans" ); }
	}

	/// <summary>
	/// The plans, read from the Plans folder the first time (again when the folder changed), each
	/// with its saved status. The instances are the ones later calls return and save.
	/// </summary>
	public static IEnumerable<BasePlan> GetAllPlans()
	{
		return LoadedPlans().ToList();
	}

	public static IEnumerable<BasePlan> GetPlans()
	{
		return GetAllPlans();
	}

	/// <summary>
	/// The plan with the given ID; null when there is none.
	/// </summary>
	public static BasePlan FindPlan( Guid id )
	{
		return LoadedPlans().FirstOrDefault( plan => plan.ID == id );
	}

	/// <summary>
	/// The plan with the given ID, or else the first with the given name (in any case); null when
	/// there is none.
	/// </summary>
	public static BasePlan FindPlan( string idOrName )
	{
		Guid id;
		BasePlan plan = Guid.TryParse( idOrName, out id ) ? FindPlan( id ) : null;
		return plan ?? LoadedPlans().FirstOrDefault( stored => string.Equals( stored.Name, idOrName, StringComparison.InvariantCultureIgnoreCase ) );
	}

	/// <summary>
	/// Writes the plan's file and keeps the instance: it replaces a plan of the same ID, or is added.
	/// </summary>
	public static void SavePlan( BasePlan plan, bool notify )
	{
		Directory.CreateDirectory( PlansFolder );
		using ( var stream = File.Create( GetFileName( plan.ID ) ) )
			Serializer.Serialize( stream, plan );
		List<BasePlan> loaded = LoadedPlans();
		int index = loaded.FindIndex( stored => stored.ID == plan.ID );
		if ( index >= 0 )
			loaded[ index ] = plan;
		else
			loaded.Add( plan );
	}

	public static void SetPlan( BasePlan plan, bool notify )
	{
		SavePlan( plan, notify );
	}

	/// <summary>
	/// Deletes the plan's file and its saved status.
	/// </summary>
	public static void DeleteBackupPlan( BasePlan plan )
	{
		File.Delete( GetFileName( plan.ID ) );
		File.Delete( PlanStatus.GetFileName( plan.ID ) );
		LoadedPlans().RemoveAll( stored => stored.ID == plan.ID );
	}

	/// <summary>
	/// Reads a plan from its XML text, as SavePlan writes it. The plan is not stored.
	/// </summary>
	public static BasePlan CreatePlan( string planXml, bool notify )
	{
		return (BasePlan)Serializer.Deserialize( new StringReader( planXml ) );
	}

	/// <summary>
	/// Runs the plan at once.
	/// </summary>
	public static void RunJob( BasePlan plan, bool wait )
	{
		plan.Start( false, false );
		if ( wait )
		{
			PlanRunner.Wait( plan.ID );
		}
	}

	/// <summary>
	/// Registers a sink: from now on it receives the events of its kind.
	/// </summary>
	public static void Add( SystemMessage sink )
	{
		sinks.Add( sink );
	}

	/// <summary>
	/// Passes an event on to the sinks of its kind. A PlanChanged event makes the plans be read
	/// again from their files.
	/// </summary>
	public static void SendMessage( SystemMessage message )
	{
		if ( message.EventType == CallBackEventTypes.PlanChanged )
			plans = null;
		foreach ( SystemMessage sink in sinks.Where( sink => sink.EventType == message.EventType ) )
			sink.Write( message.Text );
	}

	private static List<BasePlan> LoadedPlans()
	{
		if ( plans != null && plansLoadedFrom == PlansFolder )
			return plans;
		plans = new List<BasePlan>();
		plansLoadedFrom = PlansFolder;
		if ( !Directory.Exists( PlansFolder ) )
			return plans;
		foreach ( string file in Directory.GetFiles( PlansFolder, "*.xml" ).OrderBy( name => name, StringComparer.Ordinal ) )
		{
			Guid id;
			if ( !Guid.TryParse( Path.GetFileNameWithoutExtension( file ), out id ) )
				continue;
			BasePlan plan;
			using ( var stream = File.OpenRead( file ) )
				plan = (BasePlan)Serializer.Deserialize( stream );
			plan.RefreshStatus();
			plans.Add( plan );
		}
		return plans;
	}

	private static string GetFileName( Guid id )
	{
		return Path.Combine( PlansFolder, id + ".xml" );
	}
}
