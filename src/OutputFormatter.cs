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

	/// <summary>
	/// Writes the object as its own runtime type, labelled with the given type name.
	/// </summary>
	public static string Format( T value, string typeName, bool json )
	{
		var serializer = typeof( OutputFormatter<> ).MakeGenericType( value.GetType() ).GetMethod( "GetString" );
		var body = (string)serializer.Invoke( null, new object[] { value, json } );
		if ( json )
			return "{\"Type\":\"" + typeName + "\",\"Plan\":" + body + "}";
		return body;
	}
}
