// Stand-in for the application server's SaciConfig library: the contract of a configuration section
// that names the ConfigurationSection class holding its entries.
using System;

namespace SaciConfig.Implement
{
    public interface ISection
    {
        Type GetConfigurationSection();
    }
}
