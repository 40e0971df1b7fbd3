using System.ServiceModel;
using System.ServiceModel.Channels;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;

namespace TorbeRo.Backup.Engine.RemoteExecService
{
	/// <summary>
	/// The remote management service's plan operations: it hands out plans to run and takes their
	/// status and logs.
	/// </summary>
	[ServiceContract, XmlSerializerFormat]
	public interface IRMPlanStatus
	{
		/// <summary>
		/// The plan's XML text.
		/// </summary>
		[OperationContract]
		string GetPlan( string planId );

		[OperationContract]
		bool IsPlanCancelled( string planId );

		/// <summary>
		/// Reports the plan's status, as PlanStatus XML text.
		/// </summary>
		[OperationContract]
		void SetStatus( string planId, string statusXml );

		[OperationContract]
		void SetFailedStatusText( string planId, SimpleStatus status );

		[OperationContract]
		void SaveLog( string planId, string log );
	}

	/// <summary>
	/// The client of the remote management service.
	/// </summary>
	public class RMPlanStatusClient : ClientBase<IRMPlanStatus>, IRMPlanStatus
	{
		public RMPlanStatusClient( Binding binding, EndpointAddress address ) : base( binding, address )
		{
		}

		public string GetPlan( string planId )
		{
			return Channel.GetPlan( planId );
		}

		public bool IsPlanCancelled( string planId )
		{
			return Channel.IsPlanCancelled( planId );
		}

		public void SetStatus( string planId, string statusXml )
		{
			Channel.SetStatus( planId, statusXml );
		}

		public void SetFailedStatusText( string planId, SimpleStatus status )
		{
			Channel.SetFailedStatusText( planId, status );
		}

		public void SaveLog( string planId, string log )
		{
			Channel.SaveLog( planId, log );
		}
	}
}
