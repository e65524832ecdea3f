/*
 * XML-mapped column entry with a name and an integer width, both read from attributes.
 */
using System.Xml.Serialization;

namespace Allevik.Client.Legacy.DiliosObjects
{
    [XmlType("column")]
    public class Column
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("width")]
        public int Width { get; set; }
    }
}
