using System.Collections.Generic;

namespace TorbeRo.Backup.Engine.Plan
{
	/// <summary>
	/// The files and folders a plan backs up.
	/// </summary>
	public class PlanItems : List<PlanItem>
	{
		public void Add( string path )
		{
			Add( new PlanItem { Path = path } );
		}
	}

	public class PlanItem
	{
		public string Path { get; set; }
	}
}
