// Stand-in for the application server's SaciConfig library: the appSettings section, looked up by
// reflection as "SaciConfig.AppSettings,SaciConfig".
using System;
using System.Configuration;
using SaciConfig.Implement;

namespace SaciConfig
{
    public class AppSettings : ISection
    {
        public Type GetConfigurationSection()
        {
            return typeof(AppSettingsSection);
        }
    }
}
