using System.Runtime.Serialization;
using TorbeRo.Base.CommandLine;

namespace TorbeRo.Backup.CommandLine.Output
{
	/// <summary>
	/// The structured answer of a command that failed before it had anything else to say.
	/// </summary>
	[DataContract]
	public class JsonOutputError : OutputObjectBase
	{
		public JsonOutputError( string message )
		{
			Errors.Add( message );
		}
	}
}
