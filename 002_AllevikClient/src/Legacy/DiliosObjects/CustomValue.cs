/*
 * Name and value pair read from the attributes of a customValue element; the public parameterless
 * constructor lets XmlSerializer create instances.
 */
using System.Xml.Serialization;

namespace Allevik.Client.Legacy.DiliosObjects
{
    [XmlType("customValue")]
    public class CustomValue
    {
        #region Constructors

        public CustomValue()
        {
        }

        #endregion
        #region Properties
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; } 

        #endregion
    }
}
