/*
 * Maps each add element of a section to an element whose attributes are all read and written as
 * strings, and groups those elements in a collection keyed by the key attribute.
 * ConfigurationManagement turns these elements into SectionKeyObject on Load. On Write it clears
 * the collection and adds newly built elements.
 */
using System.Configuration;

namespace ConfigurationManagement.Configuration.KeyValueElement
{
    /// <summary>
    /// Entrada &lt;add key=".." value=".." .../&gt; de una sección
    /// </summary>
    public class KeyValueEntryElement : ConfigurationElement
    {
        /// <summary>
        /// As the key and a required attribute, this value is what GetElementKey hands to the
        /// collection to identify the entry.
        /// </summary>
        [ConfigurationProperty("key", IsKey = true, IsRequired = true)]
        public string Key { get { return (string)this["key"]; } set { this["key"] = value; } }

        [ConfigurationProperty("value")]
        public string Value { get { return (string)this["value"]; } set { this["value"] = value; } }

        /// <summary>
        /// Kept as text here. ToKeyObject counts only the exact text "true" as enabled, and Write
        /// stores the bool lowercased, so a round trip gives "true" or "false".
        /// </summary>
        [ConfigurationProperty("enabled")]
        public string Enabled { get { return (string)this["enabled"]; } set { this["enabled"] = value; } }

        [ConfigurationProperty("type")]
        public string Type { get { return (string)this["type"]; } set { this["type"] = value; } }

        [ConfigurationProperty("description")]
        public string Description { get { return (string)this["description"]; } set { this["description"] = value; } }

        [ConfigurationProperty("options")]
        public string Options { get { return (string)this["options"]; } set { this["options"] = value; } }

        [ConfigurationProperty("mask")]
        public string Mask { get { return (string)this["mask"]; } set { this["mask"] = value; } }

        [ConfigurationProperty("tooltip")]
        public string Tooltip { get { return (string)this["tooltip"]; } set { this["tooltip"] = value; } }

        /// <summary>
        /// The attribute name show_on matches the field SectionKeyObject.show_on, which carries it
        /// across.
        /// </summary>
        [ConfigurationProperty("show_on")]
        public string ShowOn { get { return (string)this["show_on"]; } set { this["show_on"] = value; } }
    }

    /// <summary>
    /// Entradas de una sección, por llave
    /// </summary>
    public class KeyValueEntryCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new KeyValueEntryElement();
        }

        /// <summary>
        /// Entries are looked up and compared by this Key string.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((KeyValueEntryElement)element).Key;
        }

        /// <summary>
        /// Write calls this before adding every cached entry again, so the saved section holds
        /// exactly the entries in memory.
        /// </summary>
        public void Clear()
        {
            BaseClear();
        }

        public void Add(KeyValueEntryElement element)
        {
            BaseAdd(element);
        }
    }
}
