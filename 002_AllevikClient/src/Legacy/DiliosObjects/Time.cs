/*
 * XML-mapped time entry with start and end DateTime attributes, text content as Notes, a
 * TaskForce-prefixed twin of each, and two long ids.
 */
using System;
using System.Xml.Serialization;

namespace Allevik.Client.Legacy.DiliosObjects
{
    [XmlType("time")]
    public class Time
    {
        #region Constructors
        public Time()
        {
        }
        #endregion

        #region Properties
        [XmlAttribute("taskForceTimeId")]
        public long TaskForceTimeId { get; set; }

        /// <summary>
        /// The XML carries end and start; the property names EndTime and StartTime do not have to
        /// match them.
        /// </summary>
        [XmlAttribute("end")]
        public DateTime EndTime { get; set; }
        [XmlAttribute("taskForceEnd")]
        public DateTime TaskForceEnd { get; set; }

        [XmlText]
        public string Notes { get; set; }
        [XmlElement("taskForceNotes")]
        public string TaskForceNotes { get; set; }

        [XmlAttribute("start")]
        public DateTime StartTime { get; set; }
        [XmlAttribute("taskForceStart")]
        public DateTime TaskForceStartTime { get; set; }

        [XmlAttribute("taskForceId")]
        public long TaskForceId { get; set; } 
        #endregion
    }
}
