/*
 * XML-mapped profile, the unit that Config holds. Scalar settings such as name, sorting, grouping,
 * search term and URL are attributes. Columns, custom fields, rates, tasks and views are repeated
 * child elements collected into lists, and the element's text becomes Notes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Allevik.Client.Legacy.DiliosObjects
{
    [XmlType("profile")]
    public class Profile
    {
        #region Constructors
        public Profile()
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// XmlSerializer reads this Guid from its string form in the attribute.
        /// </summary>
        [XmlAttribute("clientAccessKey")]
        public Guid ClientAccessKey { get; set; }

        /// <summary>
        /// XmlElement on a list means each column child sits directly under profile with no wrapper
        /// element; an absent child leaves the list empty or null, depending on the serializer.
        /// </summary>
        [XmlElement("column")]
        public List<Column> Columns { get; set; }

        [XmlElement("customField")]
        public List<CustomField> CustomFields { get; set; }

        [XmlAttribute("groupColumn")]
        public string GroupColumn { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlText]
        public string Notes { get; set; }

        /// <summary>
        /// Rate comes from the rate attribute and Rates from repeated rate child elements;
        /// attributes and elements are separate, so the shared name does not clash.
        /// </summary>
        [XmlAttribute("rate")]
        public string Rate { get; set; }
        [XmlElement("rate")]
        public List<Rate> Rates { get; set; }

        [XmlAttribute("searchTerm")]
        public string SearchTerm { get; set; }

        [XmlAttribute("sortColumn")]
        public string SortColumn { get; set; }

        /// <summary>
        /// Enum attributes are matched by member name, so the XML must carry None, Ascending or
        /// Descending.
        /// </summary>
        [XmlAttribute("sortOrder")]
        public SortOrder SortOrder { get; set; }

        [XmlAttribute("taskForceUrl")]
        public string TaskForceUrl { get; set; }

        /// <summary>
        /// Task here resolves to the Task class in this namespace, not System.Threading.Tasks.Task.
        /// </summary>
        [XmlElement("task")]
        public List<Task> Tasks { get; set; }

        [XmlAttribute("timeSortColumn")]
        public string TimeSortColumn { get; set; }

        [XmlAttribute("timeSortOrder")]
        public SortOrder TimeSortOrder { get; set; }

        [XmlAttribute("timeTotalField")]
        public TimeTotalField TimeTotalField { get; set; }

        [XmlAttribute("twitterAccessToken")]
        public string TwitterAccessToken { get; set; }

        [XmlAttribute("twitterFormat")]
        public string TwitterFormat { get; set; }

        [XmlElement("view")]
        public List<View> Views { get; set; }
        #endregion
    }
}
