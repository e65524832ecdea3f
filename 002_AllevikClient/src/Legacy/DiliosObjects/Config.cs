/*
 * Root config element whose repeated profile children, with no wrapping element, fill Profiles.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Allevik.Client.Legacy.DiliosObjects
{
    [XmlRoot("config")]
    public class Config
    {
        [XmlElement("profile")]
        public List<Profile> Profiles { get; set; }
    }
}
