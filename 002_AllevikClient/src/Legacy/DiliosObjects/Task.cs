/*
 * XML-mapped task. Most details are string or DateTime attributes. Logged time entries arrive as
 * repeated time child elements, and custom values come from two element names into two lists. Many
 * fields have a TaskForce-prefixed twin read from its own attribute or element. Inside this
 * namespace the name Task resolves to this class ahead of System.Threading.Tasks.Task.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Allevik.Client.Legacy.DiliosObjects
{
    [XmlType("task")]
    public class Task
    {
        #region Constructors
        public Task()
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// An absent DateTime attribute leaves the default value, DateTime.MinValue, so readers
        /// cannot tell a missing date from that value.
        /// </summary>
        [XmlAttribute("complete")]
        public DateTime Complete { get; set; }
        [XmlAttribute("taskForceComplete")]
        public DateTime TaskForceComplete { get; set; }

        [XmlAttribute("computer")]
        public string Computer { get; set; }

        /// <summary>
        /// The customValue and tfCustomValue element names keep the two CustomValue lists apart
        /// even though they hold the same type.
        /// </summary>
        [XmlElement("customValue")]
        public List<CustomValue> CustomValues { get; set; }
        [XmlElement("tfCustomValue")]
        public List<CustomValue> TaskForceCustomValues { get; set; }

        [XmlAttribute("due")]
        public DateTime Due { get; set; }
        [XmlAttribute("dueAlerted")]
        public string DueAlerted { get; set; }
        [XmlAttribute("taskForceDue")]
        public DateTime TaskForceDue { get; set; }

        [XmlAttribute("estimate")]
        public string Estimate { get; set; }
        [XmlAttribute("estimateAlerted")]
        public string EstimateAlerted { get; set; }
        [XmlAttribute("taskForceEstimate")]
        public string TaskForceEstimate { get; set; }

        [XmlAttribute("focused")]
        public string Focused { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlAttribute("taskForceName")]
        public string TaskForceName { get; set; }

        /// <summary>
        /// Notes is the element's own text, while TaskForceNotes is a separate child element rather
        /// than an attribute.
        /// </summary>
        [XmlText]
        public string Notes { get; set; }
        [XmlElement("taskForceNotes")]
        public string TaskForceNotes { get; set; }

        [XmlAttribute("process")]
        public string Process { get; set; }

        [XmlAttribute("rate")]
        public string Rate { get; set; }

        [XmlAttribute("taskForceId")]
        public long TaskForceId { get; set; }

        [XmlElement("time")]
        public List<Time> Times { get; set; }

        [XmlAttribute("window")]
        public string Window { get; set; } 
        #endregion
    }
}
