using System.Collections.Generic;
using System.Xml.Serialization;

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

	/// <summary>
	/// One file or folder of a plan. Two items are equal when their paths are, whatever the case.
	/// </summary>
	public class PlanItem
	{
		public PlanItem()
		{
		}

		public PlanItem( string path )
		{
			Path = path;
		}

		public string Path { get; set; }

		/// <summary>
		/// The path in the form paths are compared in.
		/// </summary>
		[XmlIgnore]
		public string ComparablePath
		{
			get { return ( Path ?? string.Empty ).ToLowerInvariant(); }
		}

		public override bool Equals( object obj )
		{
			var other = obj as PlanItem;
			return other != null && other.ComparablePath == ComparablePath;
		}

		public override int GetHashCode()
		{
			return ComparablePath.GetHashCode();
		}

		public override string ToString()
		{
			return Path;
		}
	}
}
