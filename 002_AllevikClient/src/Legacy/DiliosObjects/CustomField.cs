/*
 * XML-mapped custom field definition. Every setting is a string attribute except TaskForceId, a
 * long, and the element's text becomes Description. Most settings come in pairs, a plain one and a
 * TaskForce-prefixed one, each read from its own attribute.
 */
using System.Xml.Serialization;

namespace Allevik.Client.Legacy.DiliosObjects
{
    [XmlType("customField")]
    public class CustomField
    {
        #region Properties
        /// <summary>
        /// XmlText maps the element's inner text here, so the description is not an attribute.
        /// </summary>
        [XmlText]
        public string Description { get; set; }

        [XmlAttribute("formatPattern")]
        public string FormatPattern { get; set; }
        [XmlAttribute("taskForceFormatPattern")]
        public string TaskForceFormatPattern { get; set; }

        [XmlAttribute("matchPattern")]
        public string MatchPattern { get; set; }
        [XmlAttribute("taskForceMatchPattern")]
        public string TaskForceMatchPattern { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlAttribute("localDefault")]
        public string LocalDefault { get; set; }
        [XmlAttribute("taskForceName")]
        public string TaskForceName { get; set; }

        [XmlAttribute("removeMatch")]
        public string RemoveMatch { get; set; }
        [XmlAttribute("taskForceRemoveMatch")]
        public string TaskForceRemoveMatch { get; set; }

        /// <summary>
        /// XmlSerializer leaves this at 0 when the attribute is absent.
        /// </summary>
        [XmlAttribute("taskForceId")]
        public long TaskForceId { get; set; }

        #endregion
    }
}
