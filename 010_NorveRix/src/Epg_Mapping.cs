/*
 * Plain data holder for an EPG mapping that XmlSerializer reads from or writes as XML.
 */
using System.IO;

using System.Xml;
using System.Xml.Serialization;

namespace NorveRix
{
    /// <summary>
    /// The root element is epg, and each field maps to the child element named in its attribute.
    /// Absent elements leave the field null.
    /// </summary>
    [XmlRoot(ElementName = "epg")]
    public class Epg_Mapping
    {
        [XmlElement(ElementName = "source")]
        public string Source;
        [XmlElement(ElementName = "capture_source")]
        public string CaptureSource;
        [XmlElement(ElementName = "mapping")]
        public string Mapping;
        [XmlElement(ElementName = "lineup")]
        public string Lineup;
        [XmlElement(ElementName = "station")]
        public string Station;
        [XmlElement(ElementName = "file")]
        public string File;
        [XmlElement(ElementName = "mapping_id")]
        public string MappingId;
        [XmlElement(ElementName = "mapping_name")]
        public string MappingName;
    }
}
