using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

/// <summary>
/// Writes an output object as DataContract XML or JSON.
/// </summary>
public static class OutputFormatter<T>
{
	public static string GetString( T value, bool json )
	{
		using ( var stream = new MemoryStream() )
		{
			if ( json )
			{
				new DataContractJsonSerializer( typeof( T ) ).WriteObject( stream, value );
			}
			else
			{
				using ( var writer = XmlWriter.Create( stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding( false ) } ) )
					new DataContractSerializer( typeof( T ) ).WriteObject( writer, value );
			}
			return Encoding.UTF8.GetString( stream.ToArray() );
		}
	}
}
