/*
 * Rate element with a name, a symbol, a string Fixed flag and two doubles. The blocks and charge
 * attribute names map to the differently named BlocksPerHour and HourlyCharge properties, so a
 * rename must keep the XmlAttribute names.
 */
using System.Xml.Serialization;

namespace Allevik.Client.Legacy.DiliosObjects
{
    [XmlType("rate")]
    public class Rate
    {
        #region Constructors

        public Rate()
        {
        }

        #endregion
        #region Properties
        [XmlAttribute("blocks")]
        public double BlocksPerHour { get; set; }

        [XmlAttribute("charge")]
        public double HourlyCharge { get; set; }

        [XmlAttribute("fixed")]
        public string Fixed { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("symbol")]
        public string Symbol { get; set; } 
        #endregion
    }
}
