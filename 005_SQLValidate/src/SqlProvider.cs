/*
 * Checks the SQL Server engine version and the configured instance name, and writes each result to
 * a .tmp file under Program.Globals.rutaApp. validateProductVersion gets the version through
 * getProductVersion, which opens _conn via connectDB, and then calls getInstanceName. Server
 * details come from the constructor or from config files found through the registry. Missing
 * registry keys, files or entries give an empty string instead of an exception.
 */
using UtilsCryptography;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SQLValidate
{
    public class sqlProvider
    {

        #region Constants
        private const string CONFIGURATION_FILE = "ConfigurationClient.config";
        private const string SACI_FILE = "Saci.exe.config";
        private const string CONFIGURATION_DIRECTORY_NAME = "ConfiguradorADD";
        private const string CONFIGURATION_SERVER_NAME = "Servidor de Aplicaciones";

        /// <summary>
        /// getConfigPath reads DIRECTORIOBASE from hklm_admin first and uses this Wow6432Node key
        /// only when that read returns null.
        /// </summary>
        private const string hklmW_admin = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\QuataNia, SA CV\LORLEREL I Servidor de Aplicaciones\";
        private const string hklm_admin = @"HKEY_LOCAL_MACHINE\SOFTWARE\QuataNia, SA CV\LORLEREL I Servidor de Aplicaciones\";
        private const string REGISTRY_BASE_DIRECTORY = "DIRECTORIOBASE";

        const string AddViewerSection = "AddViewerSection";
        const string SettingsSection = "appSettings";
        #endregion 

        private SqlConnection _conn;
        private string _server;
        private string _user;
        private string _password;

        /// <summary>
        /// Set only by the parameterless constructor; when true, connectDB reads the server, user
        /// and encrypted password from the config file.
        /// </summary>
        private bool isUpdate;

        public sqlProvider(string server, string user, string password)
        {
            _server = server;
            _user = user;
            _password = password;
        }

        public sqlProvider()
        {
            isUpdate = true;
        }

        /// <summary>
        /// <see cref="getProductVersion"/>
        /// </summary>
        public void validateProductVersion()
        {
            // Each file holds version|flag, where 1 passes and 0 fails; an unreachable server
            // writes just "|0".
            string MensajeResultado = "1";
            string productVersion = getProductVersion();
            if (String.IsNullOrWhiteSpace(productVersion))
            {
                File.WriteAllText(Program.Globals.rutaApp + "SQLProductVersionResult.tmp", productVersion + "|" + "0");
            }
            else
            {
                var version = productVersion.Split(new string[] { "." }, StringSplitOptions.None);
                var major = Int32.Parse(version[0]);
                var build = Int32.Parse(version[2]);

                if (major < 14)
                {
                    MensajeResultado = "0";
                }
                else if (major == 14 && build < 1000)
                {
                    MensajeResultado = "0";
                }
                File.WriteAllText(Program.Globals.rutaApp + "SQLProductVersionResult.tmp", productVersion + "|" + MensajeResultado);
            }
            // Runs after both branches, so the instance file is written even when the version
            // query failed.
            getInstanceName();
        }

        public void getInstanceName()
        {
            string existeSQLConConvenio = string.Empty;

            // isSaci selects SACI_FILE in the application server directory rather than the
            // configurator file.
            string instanceName = getValueFromConfigFile(SettingsSection, "DBServerName", true);

            // A non-empty name sets the flag to 1, and only the part after the first backslash is
            // kept, so SRV\INST becomes INST and a plain SRV becomes empty while the flag stays 1.
            if (instanceName != string.Empty) {
                existeSQLConConvenio = "1";
                instanceName = instanceName.Split('\\').ElementAtOrDefault(1) ?? string.Empty;
            }

            // With no configured server, both parts are empty and the file holds only "|".
            File.WriteAllText(Program.Globals.rutaApp + "InstanceConfiguration.tmp", instanceName + "|" + existeSQLConConvenio);            
        }

        /// <summary>
        /// Este método se conecta a la instancia de SQL Server. 
        /// Obtiene la información de configuración de la instancia.
        /// <see cref="connectDB"/>
        /// </summary>
        /// <returns>La versión del motor de base de datos</returns>
        private string getProductVersion()
        {
            string versionMotorDB = "SELECT SERVERPROPERTY('productversion')";
            string strMensaje = string.Empty;
            try
            {
                if (!connectDB())
                {
                    return strMensaje;
                }
                
                SqlCommand cmd = new SqlCommand(versionMotorDB, _conn);
                cmd.CommandType = CommandType.Text;
                // A timeout of 0 lets the query wait without limit.
                cmd.CommandTimeout = 0;
                // A failure here, including the cast, is caught below and returns the still-empty
                // strMensaje.
                strMensaje = (string)cmd.ExecuteScalar();

                _conn.Close();
                return strMensaje;

            }
            catch (Exception)
            {
                return strMensaje;
            }
        }

        /// <summary>
        /// Realiza la conexión al sql de acuerdo a la manera de trabajar para el servidor local
        /// </summary>
        /// <returns>Verdadero o falso si se logro la conexión a la base de datos</returns>
        private bool connectDB()
        {
            try
            {
                // Reuses an open connection instead of opening a second one.
                if (_conn != null && _conn.State == System.Data.ConnectionState.Open)
                {
                    return true;
                }

                string connectionString = string.Empty;
                
                if (!isUpdate)
                {
                    connectionString = new SqlConnectionStringBuilder { DataSource = _server ?? string.Empty, InitialCatalog = "master", UserID = _user ?? string.Empty, Password = _password ?? string.Empty }.ConnectionString;
                }
                else
                {
                    // Joins server and instance, then trims the trailing backslash, so server SRV
                    // with no instance gives SRV rather than SRV\.
                    _server = getValueFromConfigFile(AddViewerSection, "AddSQLServer") + "\\" +
                              getValueFromConfigFile(AddViewerSection, "AddSQLInstance");
                    _server = _server.TrimEnd('\\');
                    _user = getValueFromConfigFile(AddViewerSection, "AddSQLUser");
                    // The stored value is Base64 cipher text; if it cannot be decoded, the
                    // exception makes connectDB return false.
                    _password = CryptoProvider.Decrypt(getValueFromConfigFile(AddViewerSection, "AddSQLUserPswd"));

                    connectionString = new SqlConnectionStringBuilder { DataSource = _server ?? string.Empty, InitialCatalog = "master", UserID = _user ?? string.Empty, Password = _password ?? string.Empty }.ConnectionString;
                }
                
                _conn = new SqlConnection();
                _conn.ConnectionString = connectionString;
                _conn.Open();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Lee la ruta en donde se instaló ADD
        /// </summary>
        /// <param name="config">Archivo .config</param>
        /// <param name="path">Directorio donde se encuentra el archivo</param>
        /// <returns>La ruta completa del archivo de configuración</returns>
        private string getConfigPath(string config, string path)
        {
            // Registry.GetValue returns null when the key or the value is absent, which triggers
            // the fallback key.
            string completePath = (string)Microsoft.Win32.Registry.GetValue(hklm_admin, REGISTRY_BASE_DIRECTORY, null);
            if (completePath == null)
            {
                completePath = (string)Microsoft.Win32.Registry.GetValue(hklmW_admin, REGISTRY_BASE_DIRECTORY, null);
            }
            // Gives base\path\config, and stays null when neither key has a value.
            completePath = completePath == null ? null : Path.Combine(completePath, path, config);

            return completePath;
        }

        /// <summary>
        /// Obtiene valores del archivo de configuracion de ADD
        /// </summary>
        /// <param name="section">Sección del archivo de configuración</param>
        /// <param name="valueToGet">llave que contiene el valor que se necesita</param>
        private string getValueFromConfigFile(string section, string valueToGet, bool isSaci = false)
        {
            string targetConfigPath = string.Empty;
            if (isSaci)
            {
                targetConfigPath = getConfigPath(SACI_FILE, CONFIGURATION_SERVER_NAME);
            }
            else
            {
                targetConfigPath = getConfigPath(CONFIGURATION_FILE, CONFIGURATION_DIRECTORY_NAME);
            }
            
            string value = string.Empty;
            // File.Exists is false for a null path, so a missing registry value yields an empty
            // result; only the first element named section is searched.
            var elemento = File.Exists(targetConfigPath) ? XDocument.Load(targetConfigPath).Descendants(section).FirstOrDefault() : null;
            if (elemento != null)
            {
                // Takes the first add element whose key attribute matches; a missing value
                // attribute leaves the result empty.
                var subElement = elemento.Descendants("add").FirstOrDefault(e => e.Attribute("key")?.Value == valueToGet);
                if (subElement != null)
                {
                    value = subElement.Attribute("value")?.Value ?? string.Empty;
                }
            }

            return value;
        }
    }
}
