// Stands in for the remote management service that hands a remote restore its plan and takes the
// run's statuses and log (the other end of RMPlanStatusClient): a WCF service (BasicHttpBinding)
// on 127.0.0.1 at the port it is started with, keeping its plans and what it is sent in a folder.
// <plan id>.xml there is a plan it hands out, <plan id>.cancel asks that plan's run to stop; each
// call is added as a line to <plan id>.calls and a log sent is kept as <plan id>.log.
// Start it from the command line with Mono's C# shell, e.g.
//   csharp -r:TorbeRo.Backup.CommandLine.exe -e 'new TorbeRo.Backup.Engine.RemoteExecService.RemoteManagementService("/tmp/rm").Start(8731); System.Threading.Thread.Sleep(-1);'
using System;
using System.IO;
using System.ServiceModel;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Base;

namespace TorbeRo.Backup.Engine.RemoteExecService
{
	[ServiceBehavior( InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple )]
	public class RemoteManagementService : IRMPlanStatus, IDisposable
	{
		private readonly string folder;
		private readonly object callsLock = new object();
		private ServiceHost host;

		public RemoteManagementService( string folder )
		{
			this.folder = folder;
			Directory.CreateDirectory( folder );
		}

		/// <summary>
		/// Starts listening on 127.0.0.1 at the port; returns the service's address.
		/// </summary>
		public string Start( int port )
		{
			string address = "http://127.0.0.1:" + port + "/RMPlanStatus";
			host = new ServiceHost( this );
			host.AddServiceEndpoint( typeof( IRMPlanStatus ), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, address );
			host.Open();
			Console.WriteLine( "Remote management service listening at " + address );
			return address;
		}

		public void Dispose()
		{
			host?.Close();
		}

		public string GetPlan( string planId )
		{
			Record( planId, "GetPlan" );
			return File.ReadAllText( Path.Combine( folder, planId + ".xml" ) );
		}

		public bool IsPlanCancelled( string planId )
		{
			bool cancelled = File.Exists( Path.Combine( folder, planId + ".cancel" ) );
			Record( planId, "IsPlanCancelled " + cancelled );
			return cancelled;
		}

		public void SetStatus( string planId, string statusXml )
		{
			PlanStatus status = SerializeHelper<PlanStatus>.FromText( statusXml );
			Record( planId, "SetStatus " + status.Mode + " " + status.Description + ( status.Error == null ? string.Empty : " Error: " + status.Error.Message ) );
		}

		public void SetFailedStatusText( string planId, SimpleStatus status )
		{
			Record( planId, "SetFailedStatusText " + status.Description );
		}

		public void SaveLog( string planId, string log )
		{
			File.WriteAllText( Path.Combine( folder, planId + ".log" ), log );
			Record( planId, "SaveLog" );
		}

		private void Record( string planId, string call )
		{
			lock ( callsLock )
			{
				File.AppendAllText( Path.Combine( folder, planId + ".calls" ), call.Replace( Environment.NewLine, " " ) + Environment.NewLine );
			}
		}
	}
}
