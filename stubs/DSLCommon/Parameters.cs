// Stand-in for the application server's DSLCommon library (not part of this project):
// the parameters of a document request and its result, as XML of type/key/value items.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DSLCommon
{
    public class Parameter
    {
        [XmlAttribute] public string Type { get; set; }
        [XmlAttribute] public string Key { get; set; }
        [XmlAttribute] public string Value { get; set; }
    }

    public class DocumentParameters
    {
        [XmlAttribute] public string Version { get; set; }
        [XmlElement("Parameter")] public List<Parameter> Parameters { get; set; } = new List<Parameter>();

        public DocumentParameters() { }

        public DocumentParameters(string xml)
        {
            DocumentParameters read = Serializer.DeserializeObject<DocumentParameters>(xml);
            Version = read.Version;
            Parameters = read.Parameters;
        }

        /// <summary>The item of that type and key, or null.</summary>
        public Parameter GetParameterItem(string type, string key)
        {
            return Parameters.FirstOrDefault(p => p.Type == type && p.Key == key);
        }

        /// <summary>The value of that type and key, or null when it is absent.</summary>
        public string GetParameterValue(string type, string key)
        {
            return GetParameterItem(type, key)?.Value;
        }

        public List<Parameter> GetParameterItems(string type)
        {
            return Parameters.Where(p => p.Type == type).ToList();
        }
    }

    public class DocumentResult
    {
        [XmlAttribute] public string Version { get; set; }
        [XmlElement("Result")] public List<Parameter> Results { get; set; } = new List<Parameter>();

        public DocumentResult() { }

        public DocumentResult(string version)
        {
            Version = version;
        }

        public void AddResult(string type, string key, string value)
        {
            Results.Add(new Parameter { Type = type, Key = key, Value = value });
        }

        public string Serialize()
        {
            return Serializer.SerializeObject(this);
        }
    }
}
