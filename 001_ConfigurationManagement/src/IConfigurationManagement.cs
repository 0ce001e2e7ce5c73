/*
 * Declares a contract for loading, reading, writing and reloading configuration addressed by
 * component name, then section, then key, with every value passed as a string; the Guid attribute
 * fixes the interface identifier that COM clients bind to.
 */
using System;
using System.Runtime.InteropServices;
using SaciConfig;

namespace ConfigurationManagement
{
    /// <summary>
    /// Interfaz que se expone
    /// </summary>
    [Guid("694C1820-04B6-4988-928F-FD858B95C880")]
    public interface IConfigurationManagement
    {
        void Load(string componentName);
        string GetValues(string componentName, string sectionName);
        string GetValueToString(string componentName, string sectionName, string keyName);
        string GetValue(string componentName, string sectionName, string keyName);
        void Write(string componentName);
        void SetValues(string componentName, string sectionName, string values);
        void Reload(string componentName);
        /// <summary>
        /// Both listing members take no arguments and return a single string.
        /// </summary>
        string GetValidSections();
        void SetValue(string componentName, string sectionName, string keyName, string value);
        string GetValidTypes();

    }



}
