using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorbeRo.Base.CommandLine
{
	/// <summary>
	/// The part every structured (XML or JSON) command output carries: its errors and warnings.
	/// </summary>
	[DataContract]
	public class OutputObjectBase
	{
		public OutputObjectBase()
		{
			Errors = new List<string>();
			Warnings = new List<string>();
		}

		[DataMember]
		public List<string> Errors { get; set; }

		[DataMember]
		public List<string> Warnings { get; set; }

		/// <summary>
		/// The run's result text.
		/// </summary>
		[DataMember]
		public string Result { get; set; }

		public virtual void Clear()
		{
			Result = null;
			Errors.Clear();
			Warnings.Clear();
		}
	}

	/// <summary>
	/// The errors and warnings a command run collects, with the run's result text.
	/// </summary>
	[DataContract]
	public class ErrorOutputObject : OutputObjectBase
	{
	}
}
