/*
 * Holds the utility's shared state in static fields and fills it at start-up. IniciaGlobales reads
 * the command-line arguments, settles the log path, takes the company database name from the
 * connection string, reads paging, timeout and batch values from UtilConfiguration.config beside
 * the executable, and then asks a REST service for the company's provider. getConnectionString
 * gets directory-database credentials from another REST call; getOMConnectionString and
 * getDMConnectionString then look up per-company database names with saciConStr, so they depend on
 * it having succeeded first. Failures are written to the log at gRutaBitacora and reported as
 * false.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using ReconstruyeAsociacion;

namespace CambiaEstado
{
    class Globales
    {
        /// <summary>
        /// Read from UtilConfiguration.config by IniciaGlobales; zero until then.
        /// </summary>
        public static int gPagin = 0;
        public static int gRemove = 0;
        public static int gInsert = 0;
        public static int gAvance = 0;
        public static Form1 frmPrincipal;
        /// <summary>
        /// Compared with gIdSistema to choose the window title.
        /// </summary>
        public const String kSisContabilidad = "11";
        public const String kSisBancos = "201";
        public static int gSQLTimeout = 0;

        public static String gGuidDSLEmpresa = "";//guid de la empresa
        public static String gRutaBitacora = "";
        public static String gNombreUtileria = "";
        public static String gIdUtileria = "";
        public static String gOpcion = "";
        public static string gIdSistema = "";
        public static string gError = "";
        public static string gFechaIni = "";
        public static string gFechaFin = "";
        public static string gEmpresa = "";
        public static string gNombreEmpresa = "";
        public static string gRFCEmpresa = "";

        /// <summary>
        /// Totals shown by the summary window when the process ends.
        /// </summary>
        public static int gTotalBorrados = 0;
        public static int gTotalInsertados = 0;
        public static int gTotalValidationFixed = 0;
        /// <summary>
        /// Set when the progress window closes; its update methods stop once this is true.
        /// </summary>
        public static bool gCancelado = false;

        /// <summary>
        /// Built by the get*ConnectionString methods; null until they run.
        /// </summary>
        public static String saciConStr;
        public static String OMConStr;
        public static String DMConStr;
        public static String gEndPoint = "";
        public static String SaciIP = "";
        public static String gDBServer;
        public static String gDBUser;
        public static String gDBPass;
        /// <summary>
        /// Optional ninth argument; empty when exactly eight are passed.
        /// </summary>
        public static String processValidStatus;
        public static String provider = "";

        /// <summary>
        /// initializes all connection and utility values
        /// </summary>
        public static Boolean IniciaGlobales(string[] Args)
        {
            // At least eight arguments are required; any past the ninth are ignored.
            if (Args.Count() < 8)
            {
                System.Windows.Forms.MessageBox.Show("No se recibieron los parametros correctos", "Aviso");
                return false;
            }
            gGuidDSLEmpresa = Args[0];
            gIdSistema = Args[1];
            ManejoSQL.vConnectionString = Args[2];
            gIdUtileria = Args[3];
            gOpcion = Args[4];
            gFechaIni = Args[5]; // "2014-12-01"
            gFechaFin = Args[6]; // "2014-12-31";
            gRutaBitacora = Args[7]; //validates the bitácora file, if it exists the user decides if the file should be deleted or whether the process should be aborted to save it
            processValidStatus = Args.Length == 8 ? "" : Args[8];
            // The log check runs on the path exactly as passed, before its extension is replaced
            // below; its answer is held and returned only after the rest of start-up.
            Boolean continuar = AdministracionArchivos.VerificaBitacora();
            try
            {
                // The part after the last dot becomes .txt: "run.log" gives "run.txt" and
                // "a.b.log" gives "a.b.txt"; with no dot the loop does nothing and ".txt" is just
                // appended.
                string[] partesRuta = gRutaBitacora.Split('.');
                for (int i = 0; i < partesRuta.Count() - 1; i++)
                {
                    if (i == 0)
                        gRutaBitacora = partesRuta[i];
                    else
                        gRutaBitacora = gRutaBitacora + "." + partesRuta[i];
                }
                gRutaBitacora = gRutaBitacora + ".txt";

                // gEmpresa takes the text after the last '=' in the first segment holding "Initial
                // Catalog=" (any case): "...;Initial Catalog=Emp01;..." gives "Emp01"; with no
                // such segment it keeps its earlier value.
                string[] partesConexion = ManejoSQL.vConnectionString.Split(';');
                foreach (string item in partesConexion)
                {
                    if (item.ToUpper().Contains("INITIAL CATALOG="))
                    {
                        gEmpresa = item.Substring(item.LastIndexOf("=") + 1);
                        break;
                    }
                }
                XmlDocument xmlConfig = new XmlDocument();
                // The file must sit next to the executable and hold pagin, SQLTimeOut, remove and
                // insert elements, each with a numeric value attribute; a missing element or
                // non-number throws and is caught below.
                xmlConfig.Load(System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\UtilConfiguration.config");
                gPagin = Convert.ToInt32(xmlConfig.GetElementsByTagName("pagin").Item(0).Attributes.GetNamedItem("value").Value);
                gSQLTimeout = Convert.ToInt32(xmlConfig.GetElementsByTagName("SQLTimeOut").Item(0).Attributes.GetNamedItem("value").Value);
                gRemove = Convert.ToInt32(xmlConfig.GetElementsByTagName("remove").Item(0).Attributes.GetNamedItem("value").Value);
                gInsert = Convert.ToInt32(xmlConfig.GetElementsByTagName("insert").Item(0).Attributes.GetNamedItem("value").Value);
                // gNombreUtileria becomes the progress window's title; unknown system ids take the
                // default.
                switch (gIdSistema)
                {
                    case kSisContabilidad:
                        gNombreUtileria = "BriteVex Contabilidad";
                        break;

                    case kSisBancos:
                        gNombreUtileria = "BriteVex Bancos";
                        break;

                    default:
                        gNombreUtileria = "BriteVex";
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors here are only logged: start-up still goes on to getProvider, and the
                // return value does not reflect them.
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "Ocurrio un error al inicializar las variables:\n" + ex.Message);
            }
            // A missing provider fails start-up whatever the user chose about the log.
            if (!getProvider())
            {
                System.Windows.Forms.MessageBox.Show("Hubo errores al obtener el provider de la empresa, revisar la bitacora", "Error");
                return false;
            }
            return continuar;
        }

        private static bool getProvider()
        {
            string resultado = "";
            try
            {
                ConfigurationManagement.IConfigurationManagement oConfig = new ConfigurationManagement.Config();
                gEndPoint = oConfig.GetValueToString("ConfigurationClient", "SaciClient", "SaciEndPoint");
                SaciIP = oConfig.GetValueToString("ConfigurationClient", "SaciClient", "Saci");
                // The company GUID is appended as the last path segment.
                String url = gEndPoint + "/storageRestServices/addapi/servicios/ambiente/" + gGuidDSLEmpresa;
                // The timeout is 3000 ms. A timeout yields an empty string from
                // getRestString.
                GeneralRest rest = new GeneralRest(url) { request = { Timeout = 3000, Method = "GET", ContentType = "application/json", ContentLength = 0 } };
                resultado = rest.getRestString();
                // An empty reply deserializes to null and a blank provider both give false; a
                // reply that is not valid JSON throws and is logged together with its raw text.
                ResultStorageType r = Newtonsoft.Json.JsonConvert.DeserializeObject<ResultStorageType>(resultado);
                provider = r != null ? r.provider : "";
                return !string.IsNullOrWhiteSpace(provider);
            }
            catch (Exception ex)
            {
                AdministracionArchivos.EscribirBitácora(gRutaBitacora, ex.Message + "\nJSON: " + resultado);
                return false;
            }
        }

        /// <summary>
        /// connects to the metadata connection to request the connection chain
        /// </summary>
        public static Boolean getConnectionString()
        {
            try
            {
                ConfigurationManagement.IConfigurationManagement oConfig = new ConfigurationManagement.Config();
                gEndPoint = oConfig.GetValueToString("ConfigurationClient", "SaciClient", "SaciEndPoint");
                // Uses the same endpoint base as getProvider; the reply's test field carries
                // encrypted JSON with server, user and password.
                GeneralRest rest = new GeneralRest(gEndPoint + "/UtilitiesRestServices/addapi/util/test") { request = { Timeout = 3000, Method = "GET", ContentType = "application/json", ContentLength = 0, Headers = { { "token", "YOUR_API_TOKEN" } } } };
                var res = rest.getRestString();
                ResultString oResultString = Newtonsoft.Json.JsonConvert.DeserializeObject<ResultString>(res);
                if (oResultString != null)
                {
                    var data = UtilsCryptography.CryptoProvider.Decrypt(oResultString.test);
                    var conn = Newtonsoft.Json.JsonConvert.DeserializeObject<ConnectionData>(data);
                    gDBServer = conn.server;
                    gDBUser = conn.user;
                    gDBPass = conn.pwd;
                    saciConStr = "Data Source=" + gDBServer + ";Initial Catalog=DB_Directory;Persist Security Info=False;User ID=" + gDBUser + ";Password=" + gDBPass + ";";
                    // If the directory database cannot be opened by server name, the IP is tried
                    // instead: "SRV\INST" becomes SaciIP + "\INST" and "SRV" becomes SaciIP +
                    // "\SRV"; the rebuilt string is not tested, and true is returned either way.
                    if (!validateConnection(saciConStr))
                    {
                        //if the connection does not work with the name of the server, we try with the SaciIP;
                        gDBServer = gDBServer.Contains(@"\") ? SaciIP + @"\" + gDBServer.Split('\\')[1] : SaciIP + @"\" + gDBServer;
                        saciConStr = "Data Source=" + gDBServer + ";Initial Catalog=DB_Directory;Persist Security Info=False;User ID=" + gDBUser + ";Password=" + gDBPass + ";";
                    }
                    return true;
                }
                else
                {
                    // A null deserialization, as from an empty reply, means no credentials were
                    // obtained.
                    return false;
                }
            }
            catch (Exception e)
            {
                AdministracionArchivos.EscribirBitácora(gRutaBitacora, e.Message);
                return false;
            }
        }

        public static Boolean validateConnection(string cadena)
        {
            try
            {
                // Opening and disposing a connection is the whole test; any exception, such as bad
                // credentials or an unreachable server, gives false.
                using (System.Data.SqlClient.SqlConnection sqlCon = new System.Data.SqlClient.SqlConnection(cadena))
                {
                    sqlCon.Open();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// gets OM connection
        /// </summary>
        public static Boolean getOMConnectionString()
        {
            try
            {
                // Single quotes in the GUID are doubled so it stays one SQL string literal; the
                // query runs on saciConStr, so getConnectionString must have run first.
                DataTable dt = ManejoSQL.EjecutaQueryReturnRes("SELECT DB_OthersMetadata from DatabaseDirectory where GuidCompany = '" + Globales.gGuidDSLEmpresa.Replace("'", "''") + "'", Globales.saciConStr);
                if (dt.Rows.Count > 0)
                {
                    String OMDBName = dt.Rows[0].ItemArray[0].ToString();
                    // Reuses the server and credentials from getConnectionString with the database
                    // name found; only the first row is used.
                    OMConStr = "Data Source=" + gDBServer + ";Initial Catalog=" + OMDBName + ";Persist Security Info=False;User ID=" + gDBUser + ";Password=" + gDBPass + ";";
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                AdministracionArchivos.EscribirBitácora(gRutaBitacora, e.Message);
                return false;
            }
        }

        /// <summary>
        /// gets DM connection
        /// </summary>
        public static Boolean getDMConnectionString()
        {
            try
            {
                // Same lookup as getOMConnectionString, but for the documents-metadata column.
                DataTable dt = ManejoSQL.EjecutaQueryReturnRes("SELECT DB_DocumentsMetadata from DatabaseDirectory where GuidCompany = '" + Globales.gGuidDSLEmpresa.Replace("'", "''") + "'", Globales.saciConStr);
                if (dt.Rows.Count > 0)
                {
                    String DMDBName = dt.Rows[0].ItemArray[0].ToString();
                    DMConStr = "Data Source=" + gDBServer + ";Initial Catalog=" + DMDBName + ";Persist Security Info=False;User ID=" + gDBUser + ";Password=" + gDBPass + ";";
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                AdministracionArchivos.EscribirBitácora(gRutaBitacora, e.Message);
                return false;
            }
        }
    }
}
