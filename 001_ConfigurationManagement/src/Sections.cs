/*
 * Declares the section classes. Each inherits KeyValueConfigurationSection, so its entries live in
 * an element named after the class plus Section, for example ConfigIpsSection.
 */
using ConfigurationManagement.Configuration.KeyValueSections;
using SaciConfig.Implement;

namespace ConfigurationManagement
{
    // Secciones del archivo de configuración de cliente (ConfigurationKey.*_ASSEMBLY)
    public class SaciClient : KeyValueConfigurationSection, ISection { }
    public class AddViewer : KeyValueConfigurationSection, ISection { }
    public class ManagementConfiguration : KeyValueConfigurationSection, ISection { }
    public class ServidorBDDComercial : KeyValueConfigurationSection, ISection { }
    public class ConfigIps : KeyValueConfigurationSection, ISection { }
}
