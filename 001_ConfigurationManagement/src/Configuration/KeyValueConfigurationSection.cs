using System;
using System.Configuration;
using ConfigurationManagement.Configuration.KeyValueElement;

namespace ConfigurationManagement.Configuration.KeyValueSections
{
    /// <summary>
    /// Sección del archivo de configuración: su descripción y sus entradas, guardadas en el elemento
    /// "{clase}Section" (p. ej. SaciClient/SaciClientSection/add)
    /// </summary>
    public class KeyValueConfigurationSection : ConfigurationSection
    {
        private readonly ConfigurationPropertyCollection properties = new ConfigurationPropertyCollection();
        private readonly ConfigurationProperty description = new ConfigurationProperty("description", typeof(string), "");
        private readonly ConfigurationProperty entries;

        public KeyValueConfigurationSection()
        {
            entries = new ConfigurationProperty(GetType().Name + "Section", typeof(KeyValueEntryCollection), null);
            properties.Add(description);
            properties.Add(entries);
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return properties; }
        }

        public string Description
        {
            get { return (string)this[description]; }
            set { this[description] = value; }
        }

        public KeyValueEntryCollection ConfigurationSection
        {
            get { return (KeyValueEntryCollection)this[entries]; }
        }

        /// <summary>
        /// Cada sección es su propia clase de configuración (SaciConfig.Implement.ISection)
        /// </summary>
        public Type GetConfigurationSection()
        {
            return GetType();
        }
    }
}
