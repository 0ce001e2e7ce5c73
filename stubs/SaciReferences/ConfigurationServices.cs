// Stand-in for the application server's SaciReferences library (not part of this project):
// client of the configuration service (component / section / key values).
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SaciReferences.ConfigurationServices
{
    [ServiceContract(ConfigurationName = "ConfigurationServices.IConfiguration")]
    public interface IConfiguration
    {
        [OperationContract]
        string GetValue(string component, string section, string key);

        [OperationContract]
        Dictionary<string, entry> GetValues(string component, string section);

        [OperationContract]
        entry GetEntryValue(string component, string section, string key);
    }

    public class ConfigurationClient : ClientBase<IConfiguration>, IConfiguration
    {
        public ConfigurationClient() { }

        public string GetValue(string component, string section, string key) => Channel.GetValue(component, section, key);

        public Dictionary<string, entry> GetValues(string component, string section) => Channel.GetValues(component, section);

        public entry GetEntryValue(string component, string section, string key) => Channel.GetEntryValue(component, section, key);
    }

    [DataContract]
    public class entry
    {
        [DataMember] public string valueField { get; set; }
        [DataMember] public string descriptionField { get; set; }
    }
}
