/*
 * Maps the simulator's exe.xml to objects with XmlSerializer: the SimBase.Document root carries
 * Type and version attributes, text elements for the description, file name and disabled flag, and
 * a single Launch.Addon element.
 */
using System.Xml.Serialization;

namespace Saturn.Jobs.Install.CustomActions.ExeXmlStructure
{
    /// <summary>
    /// The shape of the simulator's exe.xml auto-launch list.
    /// </summary>
    [XmlRoot("SimBase.Document")]
    public class SimBaseDocument
    {
        [XmlAttribute("Type")]
        public string Type { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlElement("Descr")]
        public string Description { get; set; }

        [XmlElement("Filename")]
        public string Filename { get; set; }

        [XmlElement("Disabled")]
        public string Disabled { get; set; }

        [XmlElement("Launch.Addon")]
        public LaunchAddon LaunchAddon { get; set; }
    }

    /// <summary>
    /// Its properties have no XML attributes, so XmlSerializer reads and writes them as elements
    /// named Name, Disabled and Path.
    /// </summary>
    public class LaunchAddon
    {
        public string Name { get; set; }
        public string Disabled { get; set; }
        public string Path { get; set; }
    }
}
