/*
 * Holds the string constants that name configuration sections, their keys and value types, plus
 * two lookup tables keyed by section name that are built on first use. getAssemblyFromSection maps
 * a section to an assembly-qualified type name, and getSectionConfig maps it to a
 * configuration-file section name. Each fills its static dictionary on the first call while
 * holding a lock on it, then reads without the lock. Unknown names yield an empty string rather
 * than an exception.
 */
using System.Collections.Generic;

namespace ConfigurationManagement.TalmeNix
{
    public class ConfigurationKey
    {        
        /// <summary>
        /// Field initializers may refer to constants declared further down because const values are
        /// fixed at compile time. The app-settings entry uses the lowercase "appSettings" name,
        /// while the other five match keys of sectionAssembly.
        /// </summary>
        public static List<string> VALIDSECTIONS = new List<string>() { APPSETTINGS_SECTION, SACICLIENT, ADDVIEWER, MANAGEMENTCONFIGURATION, SERVIDORBDDCOMERCIAL, CONFIGIPS};
        /// <summary>
        /// Value-type names kept as plain lowercase strings; nothing in this class checks values
        /// against them.
        /// </summary>
        public static List<string> VALIDTYPES = new List<string>() {"integer", "text", "password", "combo", "bool"};

        public const string SACICLIENT_SACI = "Saci";
        public const string SACICLIENT_USESSL = "UseSSL";
        public const string SACICLIENT_SACIPORT = "SaciPort";
        public const string SACICLIENT_SACISSLPORT = "SaciSSLPort";
        public const string SACICLIENT_SACIHTTPPORT = "SaciHttpPort";
        public const string SACICLIENT_SACIHTTPSSLPORT = "SaciHttpSSLPort";
        public const string SACICLIENT_SACIENDPOINT = "SaciEndPoint";
        public const string SACICLIENT_SACIENDPOINTSSL = "SaciEndPointSSL";        
        public const string SSCICLIENT_SSCIPORT = "SsciPort";
        public const string SSCICLIENT_SSCISSLPORT = "SsciSSLPort";
        public const string SSCICLIENT_SSCIENDPOINT = "SsciEndPoint";
        public const string SSCICLIENT_SSCIENDPOINTSSL = "SsciEndPointSSL";      

        public const string ADDVIEWER_ADDADMINUSER = "AddAdminUser";
        public const string ADDVIEWER_ADDADMINUSERPSWD = "AddAdminUserPswd";
        public const string ADDVIEWER_APPUSER = "AppUser";
        public const string ADDVIEWER_APPUSERPSWD = "AppUserPswd";
        public const string ADDVIEWER_ADDADMINUSERPSWD_VALUE = "";
        public const string ADDVIEWER_APPUSERPSWD_VALUE = "<app-user-password>";

        public const string SBDD_PROVIDER = "provider";
        public const string SBDD_SERVIDOR = "servidor";
        public const string SBDD_INSTANCIA = "instancia";
        public const string SBDD_USUARIO = "usuario";
        public const string SBDD_PASSWORD = "password";
        public const string SBDD_PASSWORD_ENCRYPTED = "password$";
        public const string SBDD_ENCRIPTADO = "encriptado";
        public const string SBDD_READCONFIGURATION = "ReadConfiguration";
        public const string SBDD_ADD_SERVIDOR = "AddSQLServer";
        public const string SBDD_ADD_INSTANCIA = "AddSQLInstance";
        public const string SBDD_ADD_USUARIO = "AddSQLUser";
        public const string SBDD_ADD_PASSWORD = "AddSQLUserPswd";

        public const string CONFIGIPS_IPS = "rangeIp";
        public const string CONFIGIPS_VAL_SECURITY = "valSecurity";

        public const string INTALACION_LOCAL = "Local";
        public const string INTALACION_SERVIDOR = "Servidor";
        public const string INTALACION_TERMINAL = "Terminal";

        public const string MCONFIGURATION_VERSION = "version";
        public const string MCONFIGURATION_INSTALLATIONTYPE = "InstallationType";
        
        /// <summary>
        /// Suffixes in the ",Assembly" form that follows the type name in the *_ASSEMBLY strings
        /// below.
        /// </summary>
        public const string SACICONFIG_DLL = ",SaciConfig";
        public const string CONFIGURATIONMANAGEMENT_DLL = ",ConfigurationManagement";
        private const string SACICONFIG_ASSEMBLY = "SaciConfig.";
        private const string CONFIGURATION_ASSEMBLY = "ConfigurationManagement.";        
        public const string CACHE_MANAGER = "CacheManager";
        public const string APPSETTINGS = "AppSettings";
        public const string APPSETTINGS_SECTION = "appSettings";
        public const string SACICLIENT = "SaciClient";
        public const string ADDVIEWER = "AddViewer";
        public const string SERVIDORBDDCOMERCIAL = "ServidorBDDComercial";
        public const string CONFIGIPS = "ConfigIps";
        public const string MANAGEMENTCONFIGURATION = "ManagementConfiguration";
        /// <summary>
        /// Each *_ASSEMBLY value is an assembly-qualified type name of the form
        /// "Namespace.Type,Assembly", which Type.GetType accepts; only the app-settings one points
        /// into SaciConfig.
        /// </summary>
        public const string APPSETTINGS_ASSEMBLY = "SaciConfig.AppSettings,SaciConfig";
        public const string SACICLIENT_ASSEMBLY = "ConfigurationManagement.SaciClient,ConfigurationManagement";
        public const string ADDVIEWER_ASSEMBLY = "ConfigurationManagement.AddViewer,ConfigurationManagement";
        public const string MANAGEMENTCONFIGURATION_ASSEMBLY = "ConfigurationManagement.ManagementConfiguration,ConfigurationManagement";
        public const string SERVIDORBDDCOMERCIAL_ASSEMBLY = "ConfigurationManagement.ServidorBDDComercial,ConfigurationManagement";
        public const string CONFIGIPS_ASSEMBLY = "ConfigurationManagement.ConfigIps,ConfigurationManagement";
        /// <summary>
        /// Static and shared by all callers, and also used as its own lock object; it holds one
        /// entry after the first getSectionConfig call.
        /// </summary>
        private static Dictionary<string, string> sectionNameConfig = new Dictionary<string, string>();
        private static Dictionary<string, string> sectionAssembly = new Dictionary<string, string>();

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so this must run only once; the only caller
        /// runs it while the dictionary is empty and locked.
        /// </summary>
        private static void loadSectionsAssembly()
        {
            sectionAssembly.Add(APPSETTINGS, APPSETTINGS_ASSEMBLY);
            sectionAssembly.Add(SACICLIENT, SACICLIENT_ASSEMBLY);
            sectionAssembly.Add(ADDVIEWER, ADDVIEWER_ASSEMBLY);
            sectionAssembly.Add(MANAGEMENTCONFIGURATION, MANAGEMENTCONFIGURATION_ASSEMBLY);
            sectionAssembly.Add(SERVIDORBDDCOMERCIAL, SERVIDORBDDCOMERCIAL_ASSEMBLY);
            sectionAssembly.Add(CONFIGIPS, CONFIGIPS_ASSEMBLY);
        }

        /// <summary>
        /// The lookup is case-sensitive under the default string comparer. For example,
        /// "SaciClient" gives "ConfigurationManagement.SaciClient,ConfigurationManagement", while
        /// "appSettings" gives "" because the key is "AppSettings".
        /// </summary>
        public static string getAssemblyFromSection(string sectionName)
        {
            string valueAssembly = "";
            // The check and the fill sit inside one lock, so two first callers cannot both add the
            // six entries. Later reads run unlocked and depend on the dictionary not being written
            // again.
            lock (sectionAssembly) if (sectionAssembly.Count == 0) loadSectionsAssembly();
            if (sectionAssembly.ContainsKey(sectionName))
            {
                valueAssembly = sectionAssembly[sectionName];
            }            
            return valueAssembly;
        }


        private static void loadSectionsConfig()
        {
            sectionNameConfig.Add(APPSETTINGS, APPSETTINGS_SECTION);
        }

        /// <summary>
        /// Only "AppSettings" maps to anything, giving "appSettings"; every other non-null name
        /// returns "". A null name makes ContainsKey throw.
        /// </summary>
        public static string getSectionConfig(string sectionName)
        {
            string valueSectionConfig = "";
            lock (sectionNameConfig) if (sectionNameConfig.Count == 0) loadSectionsConfig();
            if (sectionNameConfig.ContainsKey(sectionName))
            {
                valueSectionConfig = sectionNameConfig[sectionName];
            }
            return valueSectionConfig;
        }


    }
}
