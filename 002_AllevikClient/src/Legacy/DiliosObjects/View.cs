/*
 * XML-mapped saved view. Repeated column elements give its columns. Attributes carry grouping,
 * search term, a string ShowTime flag, list dimensions, and two sort pairs of a column and a
 * direction, one plain and one time-prefixed.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Allevik.Client.Legacy.DiliosObjects
{
    [XmlType("view")]
    public class View
    {
        #region Constructors

        public View()
        {
        }

        #endregion
        #region Properties
        [XmlElement("column")]
        public List<Column> Columns { get; set; }

        [XmlAttribute("groupColumn")]
        public string GroupColumn { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("searchTerm")]
        public string SearchTerm { get; set; }

        [XmlAttribute("showTime")]
        public string ShowTime { get; set; }

        [XmlAttribute("sortColumn")]
        public string SortColumn { get; set; }

        [XmlAttribute("sortOrder")]
        public SortOrder SortOrder { get; set; }

        /// <summary>
        /// The short attribute names tlHeight and tlWidth map to the TaskListHeight and
        /// TaskListWidth integers.
        /// </summary>
        [XmlAttribute("tlHeight")]
        public int TaskListHeight { get; set; }

        [XmlAttribute("tlWidth")]
        public int TaskListWidth { get; set; }

        [XmlAttribute("timeSortColumn")]
        public string TimeSortColumn { get; set; }

        [XmlAttribute("timeSortOrder")]
        public SortOrder TimeSortOrder { get; set; } 
        #endregion
    }
}
