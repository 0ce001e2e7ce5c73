/*
 * Looks up entries of the "Fiscal" AppSettingsDescriptionManager section through one configuration
 * client, created when the class is first used and shared by all calls.
 */
using SaciReferences;
using SaciReferences.ConfigurationServices;

namespace CFDStamp.Implement.Validation
{
    public static class  ValidationRecepConfig
    {
        private static ConfigurationClient configurationClient = new ConfigurationClient();

        public static bool getValueKey(string key)
        {
            entry lEntry = configurationClient.GetEntryValue("Fiscal", "AppSettingsDescriptionManager", key);
            if (lEntry != null)
            {
                // bool.Parse throws on any value other than "true" or "false", while a missing
                // entry gives false instead.
                return bool.Parse(lEntry.valueField);
            }
            return false;
        }

        public static string getDescriptionKey(string key)
        {
            entry lEntry = configurationClient.GetEntryValue("Fiscal", "AppSettingsDescriptionManager", key);
            if (lEntry != null)
            {
                return lEntry.descriptionField;
            }
            return null;
        }
    }
}
