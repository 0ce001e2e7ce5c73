/*
 * Defines XML-serializable shapes. The template shape, with named sections of entries, describes
 * the configuration template, and Section with SectionKeyObject is the form in which
 * IConfigurationManagement hands entries to and from callers. Template entries carry a name where
 * key objects carry a key, and they add an update flag.
 */
using System.Xml.Serialization;

namespace ConfigurationManagement.TalmeNix
{
    /// <summary>
    /// Plantilla de configuración (ConfigurationTemplate.xml)
    /// </summary>
    public class template
    {
        [XmlElement("section")]
        public templateSection[] section;
    }

    public class templateSection
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string description;
        [XmlElement("entry")]
        public templateSectionEntry[] entry;
    }

    public class templateSectionEntry
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string value;
        /// <summary>
        /// Serialized as an XML boolean, so the attribute must read true, false, 1 or 0; when it is
        /// absent the value is false.
        /// </summary>
        [XmlAttribute] public bool enabled;
        [XmlAttribute] public string type;
        [XmlAttribute] public string description;
        [XmlAttribute] public string options;
        [XmlAttribute] public string mask;
        [XmlAttribute] public string tooltip;
        [XmlAttribute] public string show_on;
        /// <summary>
        /// La entrada se reemplaza completa al actualizar la versión
        /// </summary>
        [XmlAttribute] public bool update;
        /// <summary>
        /// Follows XmlSerializer's Specified convention: it is true after reading when update
        /// appeared, and when it is false, update is left out on writing.
        /// </summary>
        [XmlIgnore] public bool updateSpecified;
    }

    /// <summary>
    /// Sección intercambiada como XML por IConfigurationManagement (GetValue, GetValues, SetValues)
    /// </summary>
    public class Section
    {
        /// <summary>
        /// Each entry is a KeyObject child element; when there are none, the array stays null after
        /// deserializing.
        /// </summary>
        [XmlElement("KeyObject")]
        public SectionKeyObject[] KeyObject;
    }

    public class SectionKeyObject
    {
        [XmlAttribute] public string key;
        [XmlAttribute] public string value;
        [XmlAttribute] public bool enabled;
        [XmlAttribute] public string type;
        [XmlAttribute] public string description;
        [XmlAttribute] public string options;
        [XmlAttribute] public string mask;
        [XmlAttribute] public string tooltip;
        [XmlAttribute] public string show_on;
    }
}
