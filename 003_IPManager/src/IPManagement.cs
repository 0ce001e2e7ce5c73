/*
 * Builds an IP whitelist and a security flag from an XML client config file whose location comes
 * from a registry base directory. The static constructor runs once: it reads the range entry,
 * expands it into individual addresses, dumps the list to a text file, then parses the security
 * flag. Every config lookup reopens and reparses the file, so loading touches it three times
 * (range, Saci address, security value).
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace IPManager
{
    public static class IPManagement
    {
        #region "Atributos"
        /// <summary>
        /// Replaced wholesale by fillWhiteList; entries may repeat, since parseIpList does not
        /// remove duplicates.
        /// </summary>
        public static List<string> whiteList = new List<string>();
        public static bool boolSecurity = false;

        private const string CONFIG_IP_SECTION = "ConfigIpsSection";
        private const string RANGE_IP = "rangeIp";
        private const string VAL_SECURITY = "valSecurity";


        private const string CONFIGURATION_FILE = "ConfigurationClient.config";
        private const string DEBUG_RELATIVE_PATH = @"SACI\Utils\Tools\Resources";
        private const string CONFIGURATION_DIRECTORY_NAME = "ConfiguradorADD";
        private const string hklmW_admin = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\QuataNia, SA CV\LORLEREL I Servidor de Aplicaciones\";
        private const string hklm_admin = @"HKEY_LOCAL_MACHINE\SOFTWARE\QuataNia, SA CV\LORLEREL I Servidor de Aplicaciones\";
        private const string REGISTRY_BASE_DIRECTORY = "DIRECTORIOBASE";
        private const string SACI_CLIENT_SECTION = "SaciClientSection";
        private const string IP_FROM_SACI = "Saci";


        #endregion "Atributos"

        static IPManagement()
        {
            // The whitelist is filled before the flag is parsed, so a bad valSecurity value throws
            // only after WhiteList.txt has been written.
            fillWhiteList();
            // A missing section or key returns an empty string, which bool.Parse rejects, so
            // valSecurity must hold a literal such as true or false.
            boolSecurity = bool.Parse(getValueFromConfigFile(CONFIG_IP_SECTION, VAL_SECURITY));
        }

        #region "Métodos"

        private static void fillWhiteList()
        {
            string rangesIP = getValueFromConfigFile(CONFIG_IP_SECTION, RANGE_IP);
            whiteList = parseIpList(rangesIP);
            printWhiteList();
        }

        private static void printWhiteList()
        {
            var log = new StringBuilder();
            log.Append("Listado de Ips en la Whitelist:\n");
            foreach (string ip in whiteList)
            {
                log.Append("- " + ip + "\n");
            }
            // Depends on the process's current directory, not the config directory; any existing
            // WhiteList.txt there is overwritten.
            string directoryPath = Directory.GetCurrentDirectory();
            string filePath = Path.Combine(directoryPath, "WhiteList.txt");
            File.WriteAllText(filePath, log.ToString());
        }

        private static List<string> parseIpList(string input)
        {
            var resultList = new List<string>();
            resultList.Add("localhost");
            resultList.Add("127.0.0.1");
            // The Saci value is added without validation, so a missing entry puts an empty string
            // in the list.
            resultList.Add(getSaciIp());
            // Entries are comma separated; empty pieces such as a trailing comma are dropped
            // before trimming.
            var parts = input.Split(new char[] { ',' },StringSplitOptions.RemoveEmptyEntries);


            foreach (var part in parts)
            {
                var trimmedPart = part.Trim();

                if (trimmedPart.Contains("-"))
                {
                    var ipRange = trimmedPart.Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);

                    if (ipRange.Length == 2 && IPAddress.TryParse(ipRange[0], out IPAddress startIp) && IPAddress.TryParse(ipRange[1], out IPAddress endIp))
                    {
                        if (BitConverter.ToUInt32(startIp.GetAddressBytes().Reverse().ToArray(), 0) > BitConverter.ToUInt32(endIp.GetAddressBytes().Reverse().ToArray(), 0))
                        {
                            resultList.Add(startIp.ToString());
                            resultList.Add(endIp.ToString());
                        }
                        else
                        {
                            resultList.AddRange(expandIpRange(startIp, endIp));
                        }
                    }
                }
                else
                {
                    // Single entries are kept in their original trimmed text, not the normalized
                    // form.
                    if (IPAddress.TryParse(trimmedPart, out _))
                    {
                        resultList.Add(trimmedPart);
                    }
                }
            }

            return resultList;
        }

        static IEnumerable<string> expandIpRange(IPAddress startIp, IPAddress endIp)
        {
            byte[] startBytes = startIp.GetAddressBytes();
            byte[] endBytes = endIp.GetAddressBytes();

            while (true)
            {
                // Yields before comparing, so the end address is included and start equal to end
                // yields one item.
                yield return string.Join(".", startBytes);

                if (startBytes.SequenceEqual(endBytes))
                    break;

                for (int i = startBytes.Length - 1; i >= 0; i--)
                {
                    if (startBytes[i] < 255)
                    {
                        startBytes[i]++;
                        break;
                    }
                    else
                    {
                        startBytes[i] = 0;
                    }
                }
            }
        }

        private static string getValueFromConfigFile(string section, string valueToGet)
        {

            var configFile = getConfigFilePath();
            string outputValue = string.Empty;
            // DTDs are ignored and no resolver is set, so external entities in the config are not
            // fetched.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            XDocument xmlDoc;
            using (var reader = XmlReader.Create(configFile, readerSettings))
            {
                xmlDoc = XDocument.Load(reader);
            }

            // Only the first element with the section name anywhere in the document is searched,
            // and within it the first add element whose key matches.
            XElement sectionElement = xmlDoc.Descendants(section).FirstOrDefault();
            if (sectionElement != null)
            {
                XElement entryElement = sectionElement.Descendants("add").FirstOrDefault(e => e.Attribute("key")?.Value == valueToGet);
                if (entryElement != null)
                {
                    // A matching add without a value attribute returns null rather than the empty
                    // default.
                    outputValue = entryElement.Attribute("value")?.Value;
                }
            }
            return outputValue;
        }

        private static string getConfigFilePath()
        {

            // Tries the native registry view first, then the Wow6432Node view; if neither holds
            // DIRECTORIOBASE, path stays null and Path.Combine throws.
            string path = (string)Registry.GetValue(IPManagement.hklm_admin,
                                    IPManagement.REGISTRY_BASE_DIRECTORY,
                                   null);
            if (path == null)
                path = (string)Registry.GetValue(IPManagement.hklmW_admin,
                                  IPManagement.REGISTRY_BASE_DIRECTORY,
                                 null);
            // Result is the base directory, then ConfiguradorADD, then ConfigurationClient.config.
            path = Path.Combine(path,
                    IPManagement.CONFIGURATION_DIRECTORY_NAME,
                    IPManagement.CONFIGURATION_FILE);
            return path;
        }

        private static string getSaciIp()
        {
            return getValueFromConfigFile(SACI_CLIENT_SECTION,IP_FROM_SACI);
        }
        #endregion "Métodos"



    }
}
