using System.IO;
using System.Xml.Serialization;

namespace TorbeRo.Base
{
	/// <summary>
	/// Turns objects of type T into XML text and back.
	/// </summary>
	public static class SerializeHelper<T>
	{
		public static string ToXmlString( T value )
		{
			using ( var writer = new StringWriter() )
			{
				new XmlSerializer( typeof( T ) ).Serialize( writer, value );
				return writer.ToString();
			}
		}

		public static T FromText( string xml )
		{
			using ( var reader = new StringReader( xml ) )
				return (T)new XmlSerializer( typeof( T ) ).Deserialize( reader );
		}
	}
}
