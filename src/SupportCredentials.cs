/*
 * An XML-serializable holder for three strings, with the root and each element mapped to
 * single-letter names.
 */
using System.Xml.Serialization;

[XmlRoot("c")]
public class SupportCredentials
{
    private string _label;
    private string _note;
    private string _tail;

    [XmlElement("a")]
    public string Label
    {
        get { return _label; }
        set { _label = value; }
    }

    [XmlElement("s")]
    public string Note
    {
        get { return _note; }
        set { _note = value; }
    }

    [XmlElement("t")]
    public string Tail
    {
        get { return _tail; }
        set { _tail = value; }
    }
}
