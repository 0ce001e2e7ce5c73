/*
 * Loads the child entries of one Document element, chosen by its type attribute, from an XML file
 * into a list, then answers lookups by type alone or by type and key. LoadConfigItems must run
 * first; until then every lookup finds nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DSLCommon;

namespace CFDStamp.Utilities
{
    public class DocumentConfigItems
    {
        private List<DocumentConfigItem> documentConfigItems;

        public DocumentConfigItems()
        {
            documentConfigItems = new List<DocumentConfigItem>();
        }

        public void LoadConfigItems(string filePath, string documentType)
        {
            // getSection prefixes "//", so for documentType "I" the query becomes
            // //Documents/Document[@type='I'].
            var documentSection = "Documents/Document[@type='{0}']";
            XMLDictionaryManager xmlManager = new XMLDictionaryManager(filePath);

            // The section must exist, because getSection returns null otherwise. Each child needs
            // type, key and value attributes. Entries are appended, so loading twice duplicates
            // them.
            foreach (var item in xmlManager.getSection(string.Format(documentSection, documentType)).ChildNodes)
            {
                documentConfigItems.Add(new DocumentConfigItem { Type = ((XmlNode)item).Attributes["type"].Value, Key = ((XmlNode)item).Attributes["key"].Value, Value = ((XmlNode)item).Attributes["value"].Value });
            }
        }

        public DocumentConfigItem GetConfigItem(string type, string key)
        {
            // Returns the first match in load order, or null.
            return documentConfigItems.FirstOrDefault(e => (e.Type == type && e.Key == key));
        }

        public string GetConfigItemValue(string type, string key)
        {
            var c = documentConfigItems.FirstOrDefault(e => (e.Type == type && e.Key == key));
            return c == null ? null : c.Value;
        }

        public List<DocumentConfigItem> GetConfigItems(string type)
        {
            return documentConfigItems.Where(e => e.Type == type).ToList();
        }
    }
}
