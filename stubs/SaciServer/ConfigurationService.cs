// Stand-in for the application server's configuration service (not part of this project):
// the value of <component>/<section>/<key> is the appSettings entry of that name, e.g.
// "Fiscal/AppSettings/URLAdminPAQ"; an entry's description is the setting "description:<component>/<section>/<key>".
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using SaciReferences.ConfigurationServices;

namespace SaciServer
{
    public class ConfigurationService : IConfiguration
    {
        public string GetValue(string component, string section, string key)
        {
            string name = component + "/" + section + "/" + key;
            // The store's folder is where the server keeps its index, unless a setting says otherwise.
            return ConfigurationManager.AppSettings[name] ?? (name == "DigitalStorage/AppSettings/indexLocationPath" ? Program.DataFolder : null);
        }

        public Dictionary<string, entry> GetValues(string component, string section)
        {
            string prefix = component + "/" + section + "/";
            return ConfigurationManager.AppSettings.AllKeys.Where(k => k.StartsWith(prefix))
                .ToDictionary(k => k.Substring(prefix.Length), k => new entry { valueField = ConfigurationManager.AppSettings[k] });
        }

        public entry GetEntryValue(string component, string section, string key)
        {
            string value = GetValue(component, section, key), description = ConfigurationManager.AppSettings["description:" + component + "/" + section + "/" + key];
            return value == null && description == null ? null : new entry { valueField = value, descriptionField = description };
        }
    }
}
