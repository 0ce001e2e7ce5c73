/*
 * Creates and maintains an XML configuration file in the assembly folder, built from an XML
 * template and seeded from an ini file, a CAC.ini located through the registry, and another
 * application's .config. ApplyConfiguration chooses the path by whether the file exists. Creation
 * writes an empty root, loads the template into templateValues and sectionDescription, adds each
 * section, and then runs the post-configuration steps in a fixed order. Update compares the stored
 * version with the assembly version, merges template changes entry by entry, and then runs the
 * database imports. Most edits go through the configurator: SetValue/SetValues change its state,
 * Write persists it and Load rereads it, so each step sees the previous step's result.
 */
using ConfigurationManagement.Configuration.KeyValueElement;
using ConfigurationManagement.Configuration.KeyValueSections;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ConfigurationManagement.TalmeNix
{
    /// <summary>
    /// Holds the file names, ini section names and localhost replacement values as public static
    /// fields, so any code can change them for every instance.
    /// </summary>
    public class ConfigFileManager
    {
        /// <summary>
        /// Archivo de logs
        /// </summary>
        public static string      LOG_FILE_NAME = "ConfigurationClient.log";
                                  
        /// <summary>            
        /// Archivo de configuración
        /// </summary>           
        public static string      CONFIGURATION_FILE = "ConfigurationClient.config";
                                  
        /// <summary>            
        /// Archivo de configuración
        /// </summary>           
        public static string      CONFIGURATION_FILE_WE = "ConfigurationClient";
                                  
        /// <summary>            
        /// Archivo de configuracion
        /// </summary>           
        public static string      INI_FILE_NAME = "ConfigurationClient.ini";
                                  
        /// <summary>            
        /// Archivo de configuración de cliente con el que se entrega para comparar el esquema
        /// </summary>           
        public static string      CAC_INI_FILE_NAME = "CAC.ini";
                                  
        /// <summary>            
        /// Directorio base de configuración de Saci:
        /// </summary>           
        public static string      SACI_CONFIG_FILE_FOLDER = "";
                                  
        /// <summary>            
        /// Carpeta del ejecutable de Saci
        /// </summary>           
        public static string      SACI_EXE_CONFIG_FILE_FOLDER = @"Servidor de Aplicaciones";
                                  
        /// <summary>            
        /// Archivo de configuración de Saci
        /// </summary>           
        public static string      SACI_EXE_CONFIG_FILE_NAME = "Saci.exe";
                                  
        /// <summary>            
        /// ( Nombre de valor que se encuentra en la configuración de saci y el parseado correción
        /// </summary>           
        public static string      LOCALHOST_PARENTHESES = "(localhost)";
                                  
        /// <summary>            
        /// Template de configuración
        /// </summary>           
        public static string      TEMPLATE_FILENAME = "ConfigurationTemplate.xml";

        /// <summary>
        /// Matched in two ways: an ini value must equal it exactly to be replaced by LOCALHOST_IP,
        /// while ReadBDDADDFromSaciExeConfig replaces it wherever it occurs inside a server name.
        /// </summary>
        public static string      LOCALHOST = "localhost";
                                  
        /// <summary>            
        /// Dirección IP para localhost que necesita en algunos casos un reemplazo
        /// </summary>           
        public static string      LOCALHOST_IP = "127.0.0.1";
                                  
        /// <summary>            
        /// Nombre de sección en el archivo ini relacionado a la configuración de cliente
        /// </summary>           
        public static string      INI_SECTION_CLIENT = "SaciClient";
                                  
        /// <summary>            
        /// Nombre de sección en el archivo ini relacionado a la configuración de management
        /// </summary>           
        public static string      INI_SECTION_CONFIG = "ManagementConfiguration";
                                  
        /// <summary>            
        /// Nombre de sección en el archivo ini relacionado al servidor de base de datos comercial
        /// </summary>           
        public static string      INI_SECTION_SERVIDOR_BDD_COMERCIAL = "SERVIDORBD";
                                  
        /// <summary>            
        /// Nombre del elemento Raiz en el archivo de configuración
        /// </summary>           
        private static string     CONFIGURATION_ELEMENT = "configuration";
                                  
        /// <summary>            
        /// Ruta del ensamblado que realiza la ejecución
        /// </summary>           
        private static string     ASSEMBLY_PATH                              = "";
                                  
        /// <summary>
        /// Descripción de cada sección
        /// </summary>
        protected Dictionary<string, string> sectionDescription;

        /// <summary>
        /// Objeto template obtenido de la plantilla xml de configuración
        /// </summary>
        protected Dictionary<string, Dictionary<string, templateSectionEntry>> templateValues;

        /// <summary>
        /// Listado de posibles secciones en ini que deben considerarse para copiarse a la configuración
        /// </summary>
        public static List<String>  INI_SECTIONS                              = new List<String>() { INI_SECTION_CLIENT, INI_SECTION_CONFIG };

        /// <summary>
        /// Every post-configuration method checks this for null and does nothing when it is null.
        /// </summary>
        protected ConfigurationManagement configurator;

        /// <summary>
        /// The template dictionaries start empty and are filled only by LoadConfigTemplate, which
        /// must run before createSection or UpdateAll look up section descriptions.
        /// </summary>
        public ConfigFileManager(string AssemblyPath, ConfigurationManagement config)
        {
            // ASSEMBLY_PATH is static, so constructing another instance changes the folder that
            // every existing instance reads and writes.
            ASSEMBLY_PATH = AssemblyPath;
            configurator = config;
            templateValues      = new Dictionary<string, Dictionary<string, templateSectionEntry>>();
            sectionDescription  = new Dictionary<string, string>();
        }

        /// <summary>
        /// Aplica la configuración, en caso de que no exista un archivo file configuration crea uno nuevo, en caso contrario con las validaciones correspondientes actualiza las configuraciones
        /// </summary>
        public void ApplyConfiguration()
        {
            // Only the file's existence decides the path, so an existing file with no version
            // entry still takes the update path.
            if (!File.Exists(Path.Combine(ASSEMBLY_PATH, CONFIGURATION_FILE)))
            {
                CreateConfigurationFile();
            }
            else
            { 
                UpdateConfigurationFile(); 
            }
        }

        #region Método post configuración

        /// <summary>
        /// Realiza las configuraciones post creación, que generalmente incluye como agregar datos al archivo de configuración de forma automática
        /// </summary>
        private void AddViewerPostConfiguration()
        {
            if (configurator != null)
            {
                // The three values are set before the import below, because
                // ReadBDDADDFromSaciExeConfig only reads the other .config while ReadConfiguration
                // is "true" for this section.
                configurator.SetValue(CONFIGURATION_FILE_WE, "AddViewer", "AddAdminUserPswd", "");
                configurator.SetValue(CONFIGURATION_FILE_WE, "AddViewer", "AppUserPswd", "<APP_USER_PASSWORD>");
                configurator.SetValue(CONFIGURATION_FILE_WE, "AddViewer", "ReadConfiguration", "true");
                // The import may clear the flag to "false" and persist on its own; the Write/Load
                // that follows persists the values set above even when no .config file was found.
                ReadBDDADDFromSaciExeConfig();
                configurator.Write(CONFIGURATION_FILE_WE);
                configurator.Load(CONFIGURATION_FILE_WE);
                LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Se actualizó la información de la seccíón AppViewer");
            }
        }

        private void CreateConfigurationFile()
        {
            // Returns null when the ini file is absent; the loop below then copies no ini values
            // at all.
            Dictionary<string, string> IniConfig = LoadValuesFromIni();
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;           
            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            // The new document has no element yet, so DocumentElement is null and InsertBefore
            // appends the declaration as the first child.
            doc.InsertBefore(xmldecl, doc.DocumentElement);

            XmlNode root = doc.CreateNode(XmlNodeType.Element, CONFIGURATION_ELEMENT, "");
            
            doc.AppendChild(root);
            // The file must already exist with a root element, because createSection opens it
            // through OpenMappedExeConfiguration for every section.
            doc.Save(Path.Combine(ASSEMBLY_PATH, CONFIGURATION_FILE));
            LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME),"Se creó el archivo de configuración: " + CONFIGURATION_FILE);
            // LoadConfigTemplate fills instance dictionaries with Add and never clears them, so it
            // runs once per instance; a second call would throw on the repeated section names.
            LoadConfigTemplate();
            foreach (KeyValuePair<string, Dictionary<string, templateSectionEntry>> section in templateValues)
            {
                if (IniConfig != null && INI_SECTIONS.Contains(section.Key))
                {
                    foreach (var templateValue in section.Value)
                    {
                        if (IniConfig.ContainsKey(templateValue.Key))
                        {
                            if (!IniConfig.Where(w => w.Key == templateValue.Key).First().Value.Equals(""))
                            {
                                // This changes the template entry object held in templateValues,
                                // so createSection writes the ini value instead of the default.
                                templateValue.Value.value = IniConfig.Where(w => w.Key == templateValue.Key).First().Value;
                            }
                        }
                    }
                }
                // Each section is saved separately; createSection reopens and saves the file on
                // every call.
                createSection(section.Key, section.Value);
            }
            // Order matters here. The endpoints are built from the Saci and port entries just
            // written by createSection. SetVersionConfiguration runs last, so the next run takes
            // the update path and merges only if the assembly version is newer.
            SaciClientPostConfiguration();
            AddViewerPostConfiguration();
            ManagementPostConfiguration();
            ServidorBDDComercialPostConfiguration();
            SetVersionConfiguration();
        }

        /// <summary>
        /// Uses System.Configuration rather than the configurator: opens the mapped file, builds a
        /// section of the class chosen by GetSectionClass, adds one KeyValueEntryElement per
        /// template entry, then sets the section's type and saves.
        /// </summary>
        private void createSection(string sectionName, Dictionary<string, templateSectionEntry> values)
        {
            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
            configMap.ExeConfigFilename = Path.Combine(ASSEMBLY_PATH, CONFIGURATION_FILE);
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
            KeyValueConfigurationSection newSection = GetSectionClass(sectionName);
            // First throws InvalidOperationException when the name is missing from
            // sectionDescription, so the template must have been loaded first.
            string description = sectionDescription.Where(w => w.Key == sectionName).First().Value;
            newSection.Description = description;
            foreach (var entry in values)
            {
                KeyValueEntryElement ele = new KeyValueEntryElement();
                ele.Key             = entry.Key;
                ele.Value           = entry.Value.value;
                // bool.ToString gives "True" or "False", and lowering it stores "true" or "false",
                // the form the string comparisons elsewhere expect.
                ele.Enabled         = entry.Value.enabled.ToString().ToLower();
                ele.Type            = entry.Value.type;
                ele.Description     = entry.Value.description;
                ele.Options         = entry.Value.options;
                ele.Mask            = entry.Value.mask;
                ele.Tooltip         = entry.Value.tooltip;
                ele.ShowOn          = entry.Value.show_on;
                newSection.ConfigurationSection.Add(ele);
                LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Se agrega la entrada " + entry.Key + " para la sección " +  sectionName);
            }            
            // Sections.Add throws when a section of that name is already declared; UpdateAll calls
            // this only for sections missing from the file.
            config.Sections.Add(sectionName, newSection);
            // The type string must be assembly-qualified so the configuration system can load the
            // section class later: a class named A.B gives "A.B, ConfigurationManagement".
            config.Sections.Get(sectionName).SectionInformation.Type = newSection.GetType().FullName + ", ConfigurationManagement";
            config.Save();
            LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Se creó la sección " + sectionName);
        }

        /// <summary>
        /// Crea nodo de sección para agregarlo a la configuración
        /// </summary>
        /// <param name="key"></param>
        /// <param name="newData"></param>
        /// <returns></returns>
        private string createSectionEntryXML(templateSectionEntry key, bool newData)
        {
            // Wraps a single entry in a Section with exactly one KeyObject and serializes it to a
            // UTF-8 XML string, which UpdateAll hands to configurator.SetValues.
            XmlSerializer xml = new XmlSerializer(typeof(Section));
            StringWriterWithEncoding writer = new StringWriterWithEncoding(Encoding.UTF8);
            Section section = new Section();
            section.KeyObject = new SectionKeyObject[1];
            section.KeyObject[0] = new SectionKeyObject();
            // New entries keep null template fields as null. The refresh path writes null as ""
            // instead.
            if (newData)
            {
                section.KeyObject[0].key = key.name;
                section.KeyObject[0].value = key.value;
                section.KeyObject[0].enabled = key.enabled;
                section.KeyObject[0].type = key.type;
                section.KeyObject[0].description = key.description;
                section.KeyObject[0].options = key.options;
                section.KeyObject[0].mask = key.mask;
                section.KeyObject[0].tooltip = key.tooltip;
                section.KeyObject[0].show_on = key.show_on;
            }
            else
            {
                section.KeyObject[0].key = key.name;
                section.KeyObject[0].value = key.value;
                section.KeyObject[0].enabled = key.enabled;
                // The template's value is written unchanged, so an entry refreshed through this
                // branch takes the template's value and not the one stored in the file.
                section.KeyObject[0].type = key.type == null ? "" : key.type;
                section.KeyObject[0].description = key.description == null ? "" : key.description;
                section.KeyObject[0].options = key.options == null ?  "" : key.options;
                section.KeyObject[0].mask = key.mask == null ? "" : key.mask;
                section.KeyObject[0].tooltip = key.tooltip == null ? "" : key.tooltip;
                section.KeyObject[0].show_on = key.show_on == null ? "" : key.show_on;
            }
            xml.Serialize(writer, section);
            return writer.ToString();
        }

        /// <summary>
        /// Obtiene la clase de configuración que corresponde al nombre de la sección
        /// </summary>
        /// <param name="sectionName"></param>
        /// <returns></returns>
        private KeyValueConfigurationSection GetSectionClass(string sectionName)
        {
            // Two reflection steps: ConfigurationKey.getAssemblyFromSection maps the section name
            // to a type name, which is instantiated as an ISection. Its GetConfigurationSection
            // gives the type that is instantiated and cast. An unknown type name makes
            // Type.GetType return null, and CreateInstance then throws.
            return (KeyValueConfigurationSection)Activator.CreateInstance(((SaciConfig.Implement.ISection)Activator.CreateInstance(Type.GetType(ConfigurationKey.getAssemblyFromSection(sectionName)))).GetConfigurationSection());
        }

        /// <summary>
        /// Obtiene las entradas de una sección incluida en el archivo de configuración
        /// </summary>
        /// <param name="sectionName"></param>
        /// <returns></returns>
        private Dictionary<string,SectionKeyObject> GetSectionFromConfigFile(string sectionName)
        {
            Section sectionConf = null;
            Dictionary<string, SectionKeyObject> dict = new Dictionary<string, SectionKeyObject>();
            try
            {
                // Only parse errors surfacing as InvalidOperationException are logged here, and
                // they are rethrown so UpdateAll stops.
                sectionConf = ConfigurationManagement.ConvertXMLStringToSection(configurator.GetValues(CONFIGURATION_FILE_WE, sectionName));
            }
            catch (InvalidOperationException e)
            {
                LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Error al obtener los datos de la sección " + sectionName + " del archivo de configuración\n" + e.Message);
                throw;
            }
            // A section with no entries gives an empty dictionary, so UpdateAll then treats every
            // template entry of that section as new.
            if (sectionConf != null && sectionConf.KeyObject != null && sectionConf.KeyObject.Length != 0)
            {
                for (int i = 0; i < sectionConf.KeyObject.Length; i++)
                {
                    // Entries are keyed by their key attribute; two stored entries with the same
                    // key make Add throw.
                    dict.Add(sectionConf.KeyObject[i].key, sectionConf.KeyObject[i]);
                }
            }
            return dict;
        }

        /// <summary>
        /// Carga la plantilla de la configuración 
        /// </summary>
        private void LoadConfigTemplate()
        {
            // Reads the template from the assembly folder; only deserialization errors are logged,
            // and a missing file throws without a log line.
            XmlSerializer xml = new XmlSerializer(typeof(template));
            template configTemplate = null;
            Dictionary<string, templateSectionEntry> section = null;

            try
            {
                using (StreamReader reader = new StreamReader(Path.Combine(ASSEMBLY_PATH, TEMPLATE_FILENAME)))
                    configTemplate = (template)xml.Deserialize(reader);
            }
            catch (InvalidOperationException e)
            {
                LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Error al obtener los datos del template de configuración: " + TEMPLATE_FILENAME + "\n" + e.Message);
                throw;
            }

            // Every template section becomes a name-to-entry dictionary plus a description; a
            // repeated section name or a repeated entry name within a section makes Add throw.
            foreach (templateSection _section in configTemplate.section)
            {
                section = new Dictionary<string, templateSectionEntry>();
                foreach (templateSectionEntry item in _section.entry)
                {
                    section.Add(item.name, item);
                }
                sectionDescription.Add(_section.name, _section.description);
                templateValues.Add(_section.name, section);
            }
        }

        /// <summary>
        /// Obtiene los valores a configurar del archivo ini referentes al sistema de cliente y el tipo de configuración configurado
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> LoadValuesFromIni()
        {
            // Stays null when the ini file is absent; callers check for null before using it.
            Dictionary<string, string> config = null;
            
            if (File.Exists(Path.Combine(ASSEMBLY_PATH, INI_FILE_NAME)))
            {
                IniFilesManager ini = new IniFilesManager(Path.Combine(ASSEMBLY_PATH, INI_FILE_NAME));
                config = new Dictionary<string, string>();
                try
                {
                    if (ini.IniReadValue(INI_SECTION_CLIENT, "Saci").Equals(LOCALHOST))
                    {
                        config.Add("Saci",     LOCALHOST_IP);
                    }
                    else
                    {
                        config.Add("Saci",     ini.IniReadValue(INI_SECTION_CLIENT, "Saci"));
                    }                  
                    
                    // All keys go into one flat dictionary keyed by entry name, so
                    // InstallationType from the ManagementConfiguration section sits beside the
                    // SaciClient values.
                    config.Add("UseSSL",        ini.IniReadValue(INI_SECTION_CLIENT, "UseSSL"));
                    config.Add("SaciPort",      ini.IniReadValue(INI_SECTION_CLIENT, "SaciPort"));
                    config.Add("SaciSSLPort",   ini.IniReadValue(INI_SECTION_CLIENT, "SaciSSLPort"));
                    config.Add("SaciHttpPort",  ini.IniReadValue(INI_SECTION_CLIENT, "SaciHttpPort"));
                    config.Add("SaciHttpSSLPort",ini.IniReadValue(INI_SECTION_CLIENT, "SaciHttpSSLPort"));
                    config.Add("InstallationType",  ini.IniReadValue(INI_SECTION_CONFIG, "InstallationType"));
                }
                catch (Exception e)
                {
                    LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Error al obtener los datos de " + INI_FILE_NAME + "\n" + e.Message);
                    // A read failure returns the values gathered before it, so callers can receive
                    // a partial dictionary.
                    return config;
                }
            }
            LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Se obtuvieron los datos del archivo " + INI_FILE_NAME + " con los datos de configuración");
            return config;
        }

        /// <summary>
        /// Builds the two endpoint strings from the stored host and ports: the http scheme with
        /// SaciPort and the https scheme with SaciSSLPort, both ending in the /saci/ path. It then
        /// writes them back and reloads the configurator so later steps read them.
        /// </summary>
        private void SaciClientPostConfiguration()
        {
            if (configurator != null)
            {
                string        xSaciIpAddress    = configurator.GetValueToString(CONFIGURATION_FILE_WE, "SaciClient", "Saci");
                string        xSaciPort         = configurator.GetValueToString(CONFIGURATION_FILE_WE, "SaciClient", "SaciPort");
                string        xSaciSSLPort      = configurator.GetValueToString(CONFIGURATION_FILE_WE, "SaciClient", "SaciSSLPort");
                string SaciEndPoint     = "http://" + xSaciIpAddress + ":" + xSaciPort + "/saci/";
                string SaciEndPointSSL  = "https://" + xSaciIpAddress + ":" + xSaciSSLPort + "/saci/";
                configurator.SetValue(CONFIGURATION_FILE_WE, "SaciClient", "SaciEndPoint", SaciEndPoint);
                configurator.SetValue(CONFIGURATION_FILE_WE, "SaciClient", "SaciEndPointSSL", SaciEndPointSSL);

                configurator.Write(CONFIGURATION_FILE_WE);
                configurator.Load(CONFIGURATION_FILE_WE);
                LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Se establecieron los valores de endpoint y endpointssl");
            }
        }

        /// <summary>
        /// On the update path the version stamp is the only post-configuration step; the
        /// create-time steps are not repeated.
        /// </summary>
        private void UpdatePostConfiguration()
        {
            SetVersionConfiguration();
        }
        /// <summary>
        /// Reads only the InstallationType entry as a one-entry Section, disables it, and writes it
        /// back through SetValues.
        /// </summary>
        private void ManagementPostConfiguration()
        {
            
            if (configurator != null)
            {
                Section sectionManagement = ConfigurationManagement.ConvertXMLStringToSection(configurator.GetValue(CONFIGURATION_FILE_WE, "ManagementConfiguration", "InstallationType"));
                try
                {
                    // When the entry is missing, indexing the result fails; the error is logged
                    // and the method returns before anything is written.
                    sectionManagement.KeyObject[0].enabled = false;
                }
                catch (Exception e)
                {
                    LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Error al cambiar el atributo enabled de InstallationType " + e.Message);
                    return;
                }

                configurator.SetValues(CONFIGURATION_FILE_WE, "ManagementConfiguration", ConfigurationManagement.ConvertSectionToXMLString(sectionManagement));
                configurator.Write(CONFIGURATION_FILE_WE);
                configurator.Load(CONFIGURATION_FILE_WE);
                LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Se establece como deshabilitado el atributo InstallationType");
            }
        }

        /// <summary>
        /// The stored value becomes the running assembly's four-part version string, which
        /// UpdateConfigurationFile compares on the next run to decide whether to merge the
        /// template.
        /// </summary>
        private void SetVersionConfiguration()
        {
            if (configurator != null)
            {
                Section sectionManagement = ConfigurationManagement.ConvertXMLStringToSection(configurator.GetValue(CONFIGURATION_FILE_WE, "ManagementConfiguration", "version"));
                try
                {
                    sectionManagement.KeyObject[0].value = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                catch (Exception e)
                {
                    LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Error al establecer la versión del archivo de configuración: " + e.Message);
                    return;
                }
                // The version entry is also disabled and its description and type are cleared,
                // whatever the template declared for it.
                sectionManagement.KeyObject[0].enabled = false;
                sectionManagement.KeyObject[0].description = "";
                sectionManagement.KeyObject[0].type = "";

                configurator.SetValues(CONFIGURATION_FILE_WE, "ManagementConfiguration", ConfigurationManagement.ConvertSectionToXMLString(sectionManagement));
                configurator.Write(CONFIGURATION_FILE_WE);
                configurator.Load(CONFIGURATION_FILE_WE);
                LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Se establece la versión del archivo de configuración");
            }
        }

        /// <summary>
        /// Sets encriptado to "false" and turns the one-shot import flag on before calling the
        /// import, which can change encriptado to "true" and persists on its own.
        /// </summary>
        private void ServidorBDDComercialPostConfiguration()
        {
            if (configurator != null)
            {
                configurator.SetValue(CONFIGURATION_FILE_WE, "ServidorBDDComercial", "encriptado", "false");
                configurator.SetValue(CONFIGURATION_FILE_WE, "ServidorBDDComercial", "ReadConfiguration", "true");
                ReadBDDComercialFromCacIni();
                
                // Rereads encriptado after the import so the value it set is kept, and only its
                // enabled attribute is switched off.
                Section encriptado = ConfigurationManagement.ConvertXMLStringToSection(configurator.GetValue(CONFIGURATION_FILE_WE, "ServidorBDDComercial", "encriptado"));
                
                encriptado.KeyObject[0].enabled = false;
                configurator.SetValues(CONFIGURATION_FILE_WE, "ServidorBDDComercial", ConfigurationManagement.ConvertSectionToXMLString(encriptado));
                configurator.Write(CONFIGURATION_FILE_WE);
                configurator.Load(CONFIGURATION_FILE_WE);
            }
        }

        /// <summary>
        /// Finds CAC.ini first in the current directory and then in the registry's DIRECTORIOBASE
        /// value, trying the 64-bit view and then Wow6432Node. It returns silently when neither
        /// gives a folder.
        /// </summary>
        private void ReadBDDComercialFromCacIni()
        {
            Dictionary<string, string> BDD = null;
            string pathCacIni = Directory.GetCurrentDirectory();
            
            if (!File.Exists(Path.Combine(pathCacIni, CAC_INI_FILE_NAME)))
            {
                // Registry.GetValue returns null when the key is missing and the default "" when
                // only the value is missing; both count as not found.
                pathCacIni = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Example Vendor\LORLEREL I COMERCIAL", "DIRECTORIOBASE", "");
                if (pathCacIni == null || pathCacIni.Equals(""))
                {
                    pathCacIni = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Example Vendor\LORLEREL I COMERCIAL", "DIRECTORIOBASE", "");
                    if (pathCacIni == null || pathCacIni.Equals(""))
                    {
                        return;
                    }
                }
            }
            // A registry folder without CAC.ini ends the method without changes.
            if (File.Exists(Path.Combine(pathCacIni, CAC_INI_FILE_NAME)))
            {
                // Runs only while the section's ReadConfiguration is "true"; after a successful
                // import it is set to "false", so on later updates this is skipped unless the
                // stored flag is set back to "true".
                if (configurator.GetValueToString(CONFIGURATION_FILE_WE, "ServidorBDDComercial", "ReadConfiguration").Equals("true"))
                {
                    IniFilesManager ini = new IniFilesManager(Path.Combine(pathCacIni, CAC_INI_FILE_NAME));
                    BDD = new Dictionary<string, string>();
                    BDD.Add("provider", ini.IniReadValue(INI_SECTION_SERVIDOR_BDD_COMERCIAL, "provider"));

                    // The same exact-match localhost replacement as the client ini, applied to the
                    // database server name.
                    if (ini.IniReadValue(INI_SECTION_SERVIDOR_BDD_COMERCIAL, "servidor").Equals(LOCALHOST))
                    {
                        BDD.Add("servidor", LOCALHOST_IP);
                    }
                    else
                    {
                        BDD.Add("servidor", ini.IniReadValue(INI_SECTION_SERVIDOR_BDD_COMERCIAL, "servidor"));
                    }

                    BDD.Add("instancia", ini.IniReadValue(INI_SECTION_SERVIDOR_BDD_COMERCIAL, "instancia"));
                    BDD.Add("usuario", ini.IniReadValue(INI_SECTION_SERVIDOR_BDD_COMERCIAL, "usuario"));

                    // The plain password key takes priority over password$. Whichever is used is
                    // blanked in CAC.ini after reading, and encriptado records its source: "false"
                    // for password, "true" for password$. If both are empty, no password is copied
                    // and encriptado keeps its earlier value.
                    if (!ini.IniReadValue(INI_SECTION_SERVIDOR_BDD_COMERCIAL, "password").Equals(""))
                    {
                        BDD.Add("password", ini.IniReadValue(INI_SECTION_SERVIDOR_BDD_COMERCIAL, "password"));
                        ini.IniWriteValue(INI_SECTION_SERVIDOR_BDD_COMERCIAL, "password", "");
                        configurator.SetValue(CONFIGURATION_FILE_WE, "ServidorBDDComercial", "encriptado", "false");
                    }
                    else if (!ini.IniReadValue(INI_SECTION_SERVIDOR_BDD_COMERCIAL, "password$").Equals(""))
                    {
                        BDD.Add("password", ini.IniReadValue(INI_SECTION_SERVIDOR_BDD_COMERCIAL, "password$"));
                        ini.IniWriteValue(INI_SECTION_SERVIDOR_BDD_COMERCIAL, "password$", "");
                        configurator.SetValue(CONFIGURATION_FILE_WE, "ServidorBDDComercial", "encriptado", "true");
                    }

                    // Each collected value overwrites the entry of the same name in
                    // ServidorBDDComercial.
                    foreach (KeyValuePair<string, string> item in BDD)
                    {
                        configurator.SetValue(CONFIGURATION_FILE_WE, "ServidorBDDComercial", item.Key, item.Value);
                    }
                    // Clearing the flag before the single Write keeps the import from running
                    // again on the next update.
                    configurator.SetValue(CONFIGURATION_FILE_WE, "ServidorBDDComercial", "ReadConfiguration", "false");
                    configurator.Write(CONFIGURATION_FILE_WE);
                    configurator.Load(CONFIGURATION_FILE_WE);
                }
            }
            
        }
        #endregion

        /// <summary>
        /// Obtiene la ruta para el sistema saci
        /// </summary>
        /// <returns></returns>
        public static string getSaciInstallationPath()
        {
            string path = Directory.GetCurrentDirectory();
            path = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Example Vendor\LORLEREL I Servidor de Aplicaciones", "DIRECTORIOBASE", "");
            if (path == null || path.Equals(""))
            {
                path = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Example Vendor\LORLEREL I Servidor de Aplicaciones", "DIRECTORIOBASE", "");
                if (path == null || path.Equals(""))
                {
                    return "";
                }
            }
            return path;
        }

        /// <summary>
        /// Copies the database server, instance, user and password from the other program's
        /// appSettings into the AddViewer section, guarded by that section's ReadConfiguration
        /// flag. It also stores the install folder in the static SACI_CONFIG_FILE_FOLDER.
        /// </summary>
        private void ReadBDDADDFromSaciExeConfig()
        {
            Common.LoggerMessage.loggerInfo(MethodBase.GetCurrentMethod().Name, "Obteniendo la configuracion de base de datos", "Util");
            SACI_CONFIG_FILE_FOLDER = getSaciInstallationPath(); 
            
            // The path is joined with backslashes as folder, SACI_EXE_CONFIG_FILE_FOLDER, and the
            // exe name with ".config" appended.
            if (File.Exists(SACI_CONFIG_FILE_FOLDER + "\\" + SACI_EXE_CONFIG_FILE_FOLDER + "\\" + SACI_EXE_CONFIG_FILE_NAME + ".config"))
            {
                // This is guarded by the same one-shot flag as the database ini import.
                // AddViewerPostConfiguration sets it to "true" first, and it is cleared below after
                // a successful read.
                if (configurator.GetValueToString(CONFIGURATION_FILE_WE, "AddViewer", "ReadConfiguration").Equals("true"))
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, loading does not fetch external DTDs or entities
                    // referenced by the file.
                    doc.XmlResolver = null;
                    doc.Load(SACI_CONFIG_FILE_FOLDER + "\\" + SACI_EXE_CONFIG_FILE_FOLDER + "\\" + SACI_EXE_CONFIG_FILE_NAME + ".config");                                       

                    // The local-name() tests match the configuration, appSettings and add elements
                    // whatever namespace they carry.
                    string dbServerName         = doc.SelectSingleNode("/*[local-name()='configuration']/*[local-name()='appSettings']/*[local-name()='add'][@key='DBServerName']").Attributes["value"].Value;            
                    dbServerName                = dbServerName.Contains(LOCALHOST_PARENTHESES) ? dbServerName.Replace(LOCALHOST_PARENTHESES, LOCALHOST_IP) : dbServerName;
                    dbServerName                = dbServerName.Contains(LOCALHOST) ? dbServerName.Replace(LOCALHOST, LOCALHOST_IP) : dbServerName;
                
                    string dbServer           = dbServerName.Contains("\\") ? dbServerName.Split('\\')[0] : dbServerName;
                    configurator.SetValue(CONFIGURATION_FILE_WE, "AddViewer", "AddSQLServer", dbServer);
                    string dbServerInstance      = dbServerName.Contains("\\") ? dbServerName.Split('\\')[1] : "";
                    configurator.SetValue(CONFIGURATION_FILE_WE, "AddViewer", "AddSQLInstance", dbServerInstance);
                    string AddSQLUser = doc.SelectSingleNode("/*[local-name()='configuration']/*[local-name()='appSettings']/*[local-name()='add'][@key='DBUserName']").Attributes["value"].Value;
                    configurator.SetValue(CONFIGURATION_FILE_WE, "AddViewer", "AddSQLUser", AddSQLUser);                
                    string dbPassword           = doc.SelectSingleNode("/*[local-name()='configuration']/*[local-name()='appSettings']/*[local-name()='add'][@key='DBPassword']").Attributes["value"].Value;              
                    // The stored DBPassword value is passed through
                    // Common.Util.decryptSaciPDBValue together with the folder name, and its
                    // result is what gets saved.
                    string AddSQLUserPswd = Common.Util.decryptSaciPDBValue(SACI_EXE_CONFIG_FILE_FOLDER, dbPassword);
                    configurator.SetValue(CONFIGURATION_FILE_WE, "AddViewer", "AddSQLUserPswd", AddSQLUserPswd);
                    // Clearing the flag before the final Write keeps later update runs from
                    // importing again.
                    configurator.SetValue(CONFIGURATION_FILE_WE, "AddViewer", "ReadConfiguration", "false");
                    configurator.Write(CONFIGURATION_FILE_WE);
                    configurator.Load(CONFIGURATION_FILE_WE);                
                }
            }
        }

        private void UpdateConfigurationFile()
        {
            // The stored version string is read before any change; an empty or unparsable value
            // falls to the text comparison below.
            string currentFileVersion = configurator.GetValueToString(CONFIGURATION_FILE_WE, "ManagementConfiguration", "version");
            string assemblyVersion    = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The template merge only runs when the stored version is older than the running
            // assembly's; a stored text that is no version (e.g. empty) is compared as text. When
            // they are equal, only the database reads below run.
            if (Version.TryParse(currentFileVersion, out Version fileVersion) ? fileVersion < new Version(assemblyVersion) : currentFileVersion.CompareTo(assemblyVersion) < 0)
            {
                UpdateAll();
                UpdatePostConfiguration();
            }
            // These two imports run on every update, whether or not the template was merged, each
            // guarded by its own ReadConfiguration flag.
            ReadBDDComercialFromCacIni();
            ReadBDDADDFromSaciExeConfig();
        }

        /// <summary>
        /// Merges the template into the existing file. For each template section already in the
        /// file, it refreshes the description and adds, rewrites or refreshes each entry. Template
        /// sections missing from the file are created whole. Sections and entries present only in
        /// the file are left as they are.
        /// </summary>
        private void UpdateAll()
        {
            Dictionary<string, SectionKeyObject> dict                           = null;
            List<string>            sections        = configurator.GetAllSectionFromFile(Path.Combine(ASSEMBLY_PATH, CONFIGURATION_FILE));
            LoadConfigTemplate();
            Dictionary<string, string>          IniConfig       = LoadValuesFromIni();
            foreach (KeyValuePair<string, Dictionary<string, templateSectionEntry>> entry in templateValues)
            {
                // sections comes from GetAllSectionFromFile on the full file path, while the
                // configurator calls use the name without extension.
                if (sections.Contains(entry.Key))
                {
                    string description = sectionDescription.Where(w => w.Key == entry.Key).First().Value;
                    configurator.SetSectionDescription(CONFIGURATION_FILE, entry.Key, description);
                    dict = GetSectionFromConfigFile(entry.Key);
                    foreach (var entryValue in entry.Value)
                    {
                        // Only entries missing from the file take ini values. Unlike
                        // CreateConfigurationFile, this path does not consult INI_SECTIONS, so a
                        // matching key in any template section takes the ini value.
                        if (!dict.ContainsKey(entryValue.Key))
                        {
                            if (IniConfig != null && IniConfig.ContainsKey(entryValue.Key))
                            {
                                // An empty ini value does not overwrite the template default. The
                                // same rule applies in CreateConfigurationFile.
                                if (!IniConfig.Where(w => w.Key == entryValue.Key).First().Value.Equals(""))
                                {
                                    entryValue.Value.value = IniConfig.Where(w => w.Key == entryValue.Key).First().Value;
                                }
                            }
                            configurator.SetValues(CONFIGURATION_FILE_WE, entry.Key, createSectionEntryXML(entryValue.Value, true));
                            LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Se agrega la entrada " + entryValue.Key + " para la sección " + entry.Key);
                        }
                        else
                        {
                            // Entries whose template sets update are rewritten whole, including
                            // the template's value. The other entries go to UpdateEntry, which
                            // keeps the stored value and refreshes only the attributes.
                            if (entryValue.Value.updateSpecified)
                            {
                                configurator.SetValues(CONFIGURATION_FILE_WE, entry.Key, createSectionEntryXML(entryValue.Value, false));
                                LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Se actualiza la entrada " + entryValue.Key + " para la sección " + entry.Key);
                            }
                            else
                            {
                                UpdateEntry(entry.Key, entryValue.Value);
                            }
                            
                        }
                    }
                    LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Se actualizó la sección " + entry.Key);
                    continue;
                }
                // A template section not yet in the file is created with template defaults only;
                // ini values are not applied on this path.
                createSection(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Reads the stored entry, keeps its key and value, and overwrites enabled and the
        /// descriptive attributes from the template, writing null attributes as "". Any failure is
        /// logged and swallowed, so one bad entry does not stop UpdateAll.
        /// </summary>
        private void UpdateEntry(string sectionName, templateSectionEntry entry)
        {
            try
            {
                Section sectionConf = ConfigurationManagement.ConvertXMLStringToSection(configurator.GetValue(CONFIGURATION_FILE_WE, sectionName, entry.name));
                sectionConf.KeyObject[0].enabled = entry.enabled;
                sectionConf.KeyObject[0].type = entry.type == null ? "" : entry.type;
                sectionConf.KeyObject[0].description = entry.description == null ? "" : entry.description;
                sectionConf.KeyObject[0].options = entry.options == null ? "" : entry.options;
                sectionConf.KeyObject[0].mask = entry.mask == null ? "" : entry.mask;
                sectionConf.KeyObject[0].tooltip = entry.tooltip == null ? "" : entry.tooltip;
                sectionConf.KeyObject[0].show_on = entry.show_on == null ? "" : entry.show_on;
                configurator.SetValues(CONFIGURATION_FILE_WE, sectionName, ConfigurationManagement.ConvertSectionToXMLString(sectionConf));
                LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Se actualiza la entrada " + entry.name);
            }
            catch (Exception)
            {
                LogFileManager.WriteIntoLogFile(Path.Combine(ASSEMBLY_PATH, LOG_FILE_NAME), "Error al actualizar la llave " + entry.name);
            }
        }
    }
}
