/*
 * Keeps, per component name, an in-memory copy of the entries of each section of that component's
 * .config file in the assembly's folder, and exchanges sections with callers as Section XML. Load,
 * or any read that finds the component missing, fills this cache from the file. GetValue, SetValue
 * and SetValues read and change only the cache, and nothing reaches the disk until Write copies it
 * back into the matching sections and saves. Reload repeats Load, so unsaved changes are dropped.
 * The constructor resolves the folder and then hands this instance to ConfigFileManager, which
 * creates or updates ConfigurationClient.config.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ConfigurationManagement.Common;
using ConfigurationManagement.Configuration.KeyValueElement;
using ConfigurationManagement.Configuration.KeyValueSections;
using ConfigurationManagement.TalmeNix;

namespace ConfigurationManagement
{
    /// <summary>
    /// Lee y escribe los archivos de configuración de cliente ({componente}.config) de la carpeta de
    /// configuración; al crearse, crea o actualiza ConfigurationClient.config
    /// </summary>
    public class ConfigurationManagement : IConfigurationManagement
    {
        /// <summary>
        /// Every file name is combined with this folder in OpenConfiguration.
        /// </summary>
        private readonly string folder;

        /// <summary>
        /// Entradas cargadas de cada componente, por sección; Write las guarda en el archivo
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<SectionKeyObject>>> components = new Dictionary<string, Dictionary<string, List<SectionKeyObject>>>();

        public ConfigurationManagement()
        {
            folder = ConfigurationResolvePath.GetPathConfiguration();
            // ConfigFileManager receives this instance, so folder is assigned before it runs.
            new ConfigFileManager(folder, this).ApplyConfiguration();
        }

        public void Load(string componentName)
        {
            System.Configuration.Configuration config = OpenConfiguration(componentName + ".config");
            Dictionary<string, List<SectionKeyObject>> sections = new Dictionary<string, List<SectionKeyObject>>();
            // A missing file leaves the dictionary empty. The component still counts as loaded, so
            // later reads find no entries instead of loading again.
            if (File.Exists(config.FilePath))
            {
                // Any child of the root that does not resolve to a KeyValueConfigurationSection
                // gives null from the as cast and is skipped.
                foreach (string name in GetAllSectionFromFile(config.FilePath))
                {
                    KeyValueConfigurationSection section = config.GetSection(name) as KeyValueConfigurationSection;
                    if (section != null)
                        sections[name] = section.ConfigurationSection.Cast<KeyValueEntryElement>().Select(ToKeyObject).ToList();
                }
            }
            // Replaces any earlier load of the component, dropping pending SetValue and SetValues
            // changes.
            components[componentName] = sections;
        }

        public string GetValues(string componentName, string sectionName)
        {
            List<SectionKeyObject> entries = GetSection(componentName, sectionName);
            Section values = new Section();
            // An unknown section or component serializes as a Section with no KeyObject elements.
            if (entries != null)
                values.KeyObject = entries.ToArray();
            return ConvertSectionToXMLString(values);
        }

        /// <summary>
        /// Valor de la llave; cadena vacía si la sección o la llave no existen
        /// </summary>
        public string GetValueToString(string componentName, string sectionName, string keyName)
        {
            SectionKeyObject entry = GetEntry(componentName, sectionName, keyName);
            return entry == null ? "" : entry.value;
        }

        /// <summary>
        /// La entrada como Section con un KeyObject; sin KeyObject si la sección o la llave no existen
        /// </summary>
        public string GetValue(string componentName, string sectionName, string keyName)
        {
            SectionKeyObject entry = GetEntry(componentName, sectionName, keyName);
            Section value = new Section();
            if (entry != null)
                value.KeyObject = new[] { entry };
            return ConvertSectionToXMLString(value);
        }

        /// <summary>
        /// Guarda las entradas cargadas en las secciones del archivo; las secciones que el archivo
        /// ganó después de Load se conservan
        /// </summary>
        public void Write(string componentName)
        {
            System.Configuration.Configuration config = OpenConfiguration(componentName + ".config");
            // GetComponent loads the file first if this component was never loaded, so a Write
            // with no changes rewrites what was read.
            foreach (KeyValuePair<string, List<SectionKeyObject>> entries in GetComponent(componentName))
            {
                KeyValueConfigurationSection section = config.GetSection(entries.Key) as KeyValueConfigurationSection;
                // Cached sections that the file no longer resolves to a
                // KeyValueConfigurationSection are not written.
                if (section == null) continue;
                section.ConfigurationSection.Clear();
                foreach (SectionKeyObject keyObject in entries.Value)
                {
                    KeyValueEntryElement entry = new KeyValueEntryElement();
                    entry.Key = keyObject.key;
                    entry.Value = keyObject.value;
                    // bool.ToString gives "True" or "False"; lowercasing yields the exact "true"
                    // that ToKeyObject tests on load.
                    entry.Enabled = keyObject.enabled.ToString().ToLower();
                    entry.Type = keyObject.type;
                    entry.Description = keyObject.description;
                    entry.Options = keyObject.options;
                    entry.Mask = keyObject.mask;
                    entry.Tooltip = keyObject.tooltip;
                    entry.ShowOn = keyObject.show_on;
                    section.ConfigurationSection.Add(entry);
                }
            }
            // Full mode writes all properties, not only the modified ones.
            config.Save(ConfigurationSaveMode.Full);
        }

        /// <summary>
        /// Reemplaza las entradas recibidas (Section como XML) y agrega las que no existen
        /// </summary>
        public void SetValues(string componentName, string sectionName, string values)
        {
            List<SectionKeyObject> entries = GetSection(componentName, sectionName);
            // For an unknown section nothing happens, not even the adding of new entries.
            if (entries == null) return;
            // XML with no KeyObject elements deserializes to a null array, which is treated here
            // as empty.
            foreach (SectionKeyObject keyObject in ConvertXMLStringToSection(values).KeyObject ?? new SectionKeyObject[0])
            {
                // Keys match exactly. The received object replaces the cached one whole: an
                // incoming KeyObject with only key "A" and a value leaves A's type and description
                // null and enabled false.
                int index = entries.FindIndex(e => e.key == keyObject.key);
                if (index < 0)
                    entries.Add(keyObject);
                else
                    entries[index] = keyObject;
            }
        }

        public void Reload(string componentName)
        {
            Load(componentName);
        }

        public string GetValidSections()
        {
            // Names are joined with commas and no spaces.
            return string.Join(",", ConfigurationKey.VALIDSECTIONS);
        }

        /// <summary>
        /// Cambia el valor de una llave existente; una llave que no existe no se agrega
        /// </summary>
        public void SetValue(string componentName, string sectionName, string keyName, string value)
        {
            SectionKeyObject entry = GetEntry(componentName, sectionName, keyName);
            // The cached object is changed in place, so GetValue sees the new value at once and
            // Write saves it.
            if (entry != null)
                entry.value = value;
        }

        public string GetValidTypes()
        {
            return string.Join(",", ConfigurationKey.VALIDTYPES);
        }

        /// <summary>
        /// Nombres de las secciones que contiene el archivo
        /// </summary>
        public List<string> GetAllSectionFromFile(string filePath)
        {
            // Every element child of the root counts, with its tag name taken as the section name;
            // comments and text nodes are dropped by OfType.
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);
            return doc.DocumentElement.ChildNodes.OfType<XmlElement>().Select(e => e.Name).ToList();
        }

        /// <summary>
        /// Cambia la descripción de la sección directamente en el archivo
        /// </summary>
        public void SetSectionDescription(string fileName, string sectionName, string description)
        {
            // Takes a file name, not a component name, and bypasses the cache. Write changes only
            // entries, so a description set here stays after a later Write.
            System.Configuration.Configuration config = OpenConfiguration(fileName);
            KeyValueConfigurationSection section = config.GetSection(sectionName) as KeyValueConfigurationSection;
            if (section == null) return;
            section.Description = description;
            config.Save(ConfigurationSaveMode.Full);
        }

        public static Section ConvertXMLStringToSection(string xml)
        {
            // Throws if the text is not a Section document.
            return (Section)new XmlSerializer(typeof(Section)).Deserialize(new StringReader(xml));
        }

        public static string ConvertSectionToXMLString(Section section)
        {
            // The writer reports UTF-8, so the XML declaration says utf-8 instead of the utf-16 a
            // plain StringWriter would give.
            StringWriterWithEncoding writer = new StringWriterWithEncoding(Encoding.UTF8);
            new XmlSerializer(typeof(Section)).Serialize(writer, section);
            return writer.ToString();
        }

        private System.Configuration.Configuration OpenConfiguration(string fileName)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = Path.Combine(folder, fileName);
            // Mapping the file as the exe configuration lets any file in the folder be opened.
            // When the file does not exist, Load checks its FilePath with File.Exists.
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }

        private Dictionary<string, List<SectionKeyObject>> GetComponent(string componentName)
        {
            // A component is loaded lazily on first use, and the cache then stays until Load or
            // Reload.
            if (!components.ContainsKey(componentName))
                Load(componentName);
            return components[componentName];
        }

        /// <summary>
        /// AppSettings se guarda como "appSettings" (ConfigurationKey.getSectionConfig)
        /// </summary>
        private List<SectionKeyObject> GetSection(string componentName, string sectionName)
        {
            string sectionConfig = ConfigurationKey.getSectionConfig(sectionName);
            List<SectionKeyObject> entries;
            // When getSectionConfig gives an empty string, the name is used as given; otherwise
            // the returned name is the dictionary key.
            GetComponent(componentName).TryGetValue(sectionConfig == "" ? sectionName : sectionConfig, out entries);
            return entries;
        }

        private SectionKeyObject GetEntry(string componentName, string sectionName, string keyName)
        {
            List<SectionKeyObject> entries = GetSection(componentName, sectionName);
            // Returns the first entry whose key matches exactly, or null when the section or the
            // key is absent.
            return entries == null ? null : entries.Find(e => e.key == keyName);
        }

        private static SectionKeyObject ToKeyObject(KeyValueEntryElement entry)
        {
            SectionKeyObject keyObject = new SectionKeyObject();
            keyObject.key = entry.Key;
            keyObject.value = entry.Value;
            // Only the exact text "true" enables the entry; "True", "1" or a missing attribute
            // give false.
            keyObject.enabled = entry.Enabled == "true";
            keyObject.type = entry.Type;
            keyObject.description = entry.Description;
            keyObject.options = entry.Options;
            keyObject.mask = entry.Mask;
            keyObject.tooltip = entry.Tooltip;
            keyObject.show_on = entry.ShowOn;
            return keyObject;
        }
    }

    /// <summary>
    /// Nombre con el que los programas crean el configurador
    /// </summary>
    public class Config : ConfigurationManagement
    {
    }
}
