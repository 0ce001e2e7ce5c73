using System;
using ConfigurationManagement;
using ConfigurationManagement.TalmeNix;

// Creates (first start) or updates (older version) ConfigurationClient.config beside
// ConfigurationManagement.dll, then:
//   no arguments              prints the valid sections and types and every entry of the file
//   <section> <key>           prints the entry as Section XML (GetValue)
//   <section> <key> <value>   sets the value, writes the file and prints it read back
class Program
{
    const string COMPONENT = "ConfigurationClient";

    static void Main(string[] args)
    {
        IConfigurationManagement config = new Config();
        if (args.Length == 2)
        {
            Console.WriteLine(config.GetValue(COMPONENT, args[0], args[1]));
        }
        else if (args.Length == 3)
        {
            config.SetValue(COMPONENT, args[0], args[1], args[2]);
            config.Write(COMPONENT);
            config.Reload(COMPONENT);
            Console.WriteLine(args[0] + "/" + args[1] + " = " + config.GetValueToString(COMPONENT, args[0], args[1]));
        }
        else
        {
            Console.WriteLine("sections: " + config.GetValidSections());
            Console.WriteLine("types: " + config.GetValidTypes());
            config.Load(COMPONENT);
            foreach (string section in ConfigurationKey.VALIDSECTIONS)
            {
                Section values = ConfigurationManagement.ConfigurationManagement.ConvertXMLStringToSection(config.GetValues(COMPONENT, section));
                foreach (SectionKeyObject entry in values.KeyObject ?? new SectionKeyObject[0])
                    Console.WriteLine(section + "/" + entry.key + " = " + entry.value);
            }
        }
    }
}
