using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using CFDStamp;


namespace CFDStamp
{
    /// <summary>
    /// Builds SQL text from a table definition object serialized to XML: each public field becomes
    /// an element whose child elements carry Tipo, Tamanio, AllowNull, PrimaryKey and Valor. Table
    /// names get the "ds_" prefix.
    /// </summary>
    public class BDSession
    {        
        // Conexion a a la BD de base
        private BDConexion Conexion;
        private string BD = "";
        private string BDNombre;
        private string TblNombre;

        private const string BD_Tamaño = "Tamanio";
        private const string BD_Tipo = "Tipo";
        private const string BD_AllowNull = "AllowNull";
        private const string BD_PrimaryKey = "PrimaryKey";
        private const string BD_OrderBy = "OrderBy";
        private const string BD_Valor = "Valor";

        /// <summary>
        /// Inicializa las variables, carpeta si no existe, nombre de base de datos, instancia de conexion con la base de datos
        /// </summary>
        /// <param name="obj">Tbale con la configuracion de la base de datos</param>
        public BDSession(TblBase obj, string aplicativo)
        {           
            try
            {                
                var lc = new SaciReferences.ConfigurationServices.ConfigurationClient();                
                    // The database folder comes from the remote configuration service, so
                    // constructing a session needs that service reachable.
                    string BdPth = lc.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
                    lc.Close();
                    BDNombre = NombreBD(obj);
                    
                    if (!Directory.Exists(BdPth))
                    {
                        Directory.CreateDirectory(BdPth);
                    }
                    // File name is the serialized root element name plus the application name,
                    // e.g. TblQueue plus "App1" gives "TblQueueApp1.sdf" in that folder.
                    BD = Path.Combine(BdPth, BDNombre + aplicativo + ".sdf");
                // QueryTable also sets TblNombre, which every other statement builder depends on,
                // so it must run before any other query method.
                Conexion = new BDConexion(BD, QueryTable(obj));
            }
            catch (Exception eInicializaBD)
            {
                throw(eInicializaBD);
            }
        }

        /// <summary>
        /// Metodo de borrado de las tablas para realizar la conciliacion manual de stamping 
        /// </summary>
        public void EliminaBD() {
            try
            {
                if (File.Exists(BD))
                {
                    // The open connection is not closed first; deleting the file while the
                    // connection holds it may fail.
                    File.Delete(BD);
                }
            }
            catch (Exception eEliminaBD)
            {
                throw(eEliminaBD);
            }
        }


        /// <summary>
        /// Metodo para realizar la accion de insert en la base de datos
        /// </summary>
        /// <param name="obj">Representacion de la tabla para insert</param>
        public void InsertaRegistro(TblBase obj)
        {            
            try
            {
                string QuerysI = "insert into tbl (cmps) values (valores)";
                string cmps ="";
                string valores="";         

                string t = SerializeTbl(obj);

                XmlDocument xD = new XmlDocument();
                xD.LoadXml(t);

                XmlElement xEt = xD.DocumentElement;                        
                
                QuerysI = QuerysI.Replace("tbl","ds_" + TblNombre);

                foreach (XmlElement xE in xEt)
                {
                    
                        // Only the first Valor element is read; an empty string counts the same as
                        // no value.
                        if ((xE.GetElementsByTagName(BD_Valor).Count > 0) && (xE.GetElementsByTagName(BD_Valor)[0].InnerText.Length > 0))
                        {
                            cmps += xE.Name + ","; // Se ponen las columnas que se utilizaran en la query
                            if (xE.GetElementsByTagName(BD_Tipo)[0].InnerText.ToUpper().Equals("NVARCHAR"))
                            {
                                // Single quotes are doubled so the text stays inside the SQL
                                // literal.
                                valores += "'" + xE.GetElementsByTagName(BD_Valor)[0].InnerText.Replace("'", "''") + "',";    // Se ponen los valores que se guardaran en la columna
                            }else if(xE.GetElementsByTagName(BD_Tipo)[0].InnerText.ToUpper().Equals("DATETIME"))
                            {
                                valores += "convert(datetime,'" + xE.GetElementsByTagName(BD_Valor)[0].InnerText.Replace("'", "''") + "'),"; // Se ponen los valores que se guardaran en la columna
                            }                                
                            else
                            {
                                // Numeric values pass through ValorNumerico, which throws
                                // FormatException on non-numeric text.
                                valores += ValorNumerico(xE.GetElementsByTagName(BD_Valor)[0].InnerText) + ","; // Se ponen los valores que se guardaran en la columna
                            }
                        }
                        else
                        {
                            //Se ingresara un valor dummy para las columnas no nullables que no tienen un valor ingresado
                            if (xE.GetElementsByTagName(BD_AllowNull)[0].InnerText.ToUpper().Equals("FALSE"))
                            {
                                cmps += xE.Name + ",";
                                if (xE.GetElementsByTagName(BD_Tipo)[0].InnerText.ToUpper().Equals("NVARCHAR"))
                                {
                                    valores += "'" + Guid.NewGuid().ToString() + "',";    // Se ponen los valores que se guardaran en la columna
                                }else if (xE.GetElementsByTagName(BD_Tipo)[0].InnerText.ToUpper().Equals("DATETIME"))
                                {
                                    valores += "convert(datetime,'" + DateTime.Now.ToString("s") + "'),"; // Se ponen los valores que se guardaran en la columna
                                }
                                else
                                {
                                    valores +=  "0,"; 
                                }
                            }
                        }
                                                               
                }
                // Drops the trailing comma. If no field qualified, cmps is empty and Substring(0,
                // -1) throws.
                QuerysI = QuerysI.Replace("cmps", cmps.Substring(0, cmps.Length - 1));  //Tomamos en cuenta la longitud para eliminar las comas  
                QuerysI = QuerysI.Replace("valores", valores.Substring(0, valores.Length - 1)); //Tomamos en cuenta la longitud para eliminar las comas  

                // A duplicate primary key is ignored by QueryNon, so re-inserting an existing
                // IdDocAPP leaves the earlier row unchanged.
                Conexion.QueryNon(QuerysI);
            }
            catch (Exception eTbl) { throw (eTbl); }

        }       

        /// <summary>
        /// Metodo para consultas usando List
        /// </summary>
        /// <param name="camposMuestra">Campos que se muestran, que se mostraran como columnas en el Select</param>
        /// <param name="Filtro">Campos y valores que se utlizaran en el filtro del where</param> 
        /// <returns>Resultado de la busqueda en un List</returns>
        public List<TblBase> ConsultaList(TblBase camposMuestra, TblBase Filtro)
        {            
            try
            {               
                // The same camposMuestra object decides both the select list and the column order
                // mapping in QueryList, keeping them in step.
                return Conexion.QueryList(QueryConsulta(camposMuestra, Filtro), camposMuestra, CamposMuestra(camposMuestra));

            }
            catch (Exception eConsultaLst) { throw(eConsultaLst); }
        }

        /// <summary>
        /// Metodo para consultas usando DataTable
        /// </summary>
        /// <param name="camposMuestra">Campos que se muestran, que se mostraran como columnas en el Select</param>
        /// <param name="Filtro">Campos y valores que se utlizaran en el filtro del where</param>
        /// <returns>Resultado de la busqueda en un DataTable</returns>
        public DataTable ConsultaDT(TblBase camposMuestra, TblBase Filtro)
        {
            try
            {                
                return Conexion.QueryDT(QueryConsulta(camposMuestra, Filtro));

            }
            catch (Exception eConsultaDT) { throw (eConsultaDT); }
        }

        /// <summary>
        /// Metodo para actualizar registros en la base de datos
        /// </summary>
        /// <param name="Valores">Campos y valores que se actualizaran con la instruccion update</param>
        /// <param name="Filtro">Campos y valores que se utlizaran en el filtro del where</param>
        public void ActualizaRegistro(TblBase Valores, TblBase Filtro) {
            try
            {
                string QueryU = "update tbl set valores where filtro";                
                string valoresU = "";                

                string v = SerializeTbl(Valores);
                XmlDocument xDV = new XmlDocument();
                xDV.LoadXml(v);  //Se cargan los campos con los quales tenemos que filtrar
                XmlElement xmlEt = xDV.DocumentElement;

                QueryU = QueryU.Replace("tbl", "ds_" + TblNombre);

                foreach (XmlElement xmlE in xmlEt)
                {
                   
                    if ((xmlE.GetElementsByTagName(BD_Valor).Count > 0) && (xmlE.GetElementsByTagName(BD_Valor)[0].InnerText.Length > 0))
                    {
                        switch (xmlE.GetElementsByTagName(BD_Tipo)[0].InnerText.ToUpper())
                        {
                            case "NVARCHAR":
                                valoresU += xmlE.Name + " = '" + xmlE.GetElementsByTagName(BD_Valor)[0].InnerText.Replace("'","''") + "',";
                                break;
                            case "DATETIME":
                                // DateTime.Parse uses the current culture, then writes the
                                // sortable "s" form, e.g. 2020-01-31T10:15:00; the insert and
                                // filter paths pass the text unchanged instead.
                                valoresU += xmlE.Name + " = convert(datetime,'" + DateTime.Parse(xmlE.GetElementsByTagName(BD_Valor)[0].InnerText).ToString("s") + "'),";
                                break;

                            default:
                                valoresU += xmlE.Name + " = " + ValorNumerico(xmlE.GetElementsByTagName(BD_Valor)[0].InnerText) + ",";
                                break;
                            
                        }                     
                    }
                }
                if (valoresU.Length > 0)
                {
                    QueryU = QueryU.Replace("valores", valoresU.Substring(0, valoresU.Length - 1));
                            
                    if (Filtro != null && FiltroQuery(Filtro) != "")
                    {
                        QueryU = QueryU.Replace("filtro", FiltroQuery(Filtro));
                    }
                    else
                    {
                        QueryU = QueryU.Replace("where filtro", "");
                    }
                            
                    Conexion.QueryNon(QueryU);
                }                

            }
            catch (Exception eActualizaRegistro) { throw (eActualizaRegistro); }
        }


        /// <summary>
        /// Metodo para eliminar un registro en la base de datos
        /// </summary>
        /// <param name="Filtro">Campos y valores que se utlizaran en el filtro del where</param>
        public void EliminaRegistro(TblBase Filtro) {            
            try
            {
                string QueryD = "delete from tbl where filtro";

                // A null filter is not serialized; it reaches the delete-all branch below.
                if (Filtro != null)
                {
                    string f = SerializeTbl(Filtro);
                    XmlDocument xDF = new XmlDocument();
                    xDF.LoadXml(f);  //Se cargan los campos con los quales tenemos que filtrar
                }
                

                QueryD = QueryD.Replace("tbl", "ds_" + TblNombre);

                if (Filtro != null && FiltroQuery(Filtro) != "")
                {
                    QueryD = QueryD.Replace("filtro", FiltroQuery(Filtro));
                }
                else
                {
                    QueryD = QueryD.Replace("where filtro", "");
                }

                Conexion.QueryNon(QueryD);                
                
            }
            catch (Exception eEliminaRegistro) { throw (eEliminaRegistro); }
        }

        /// <summary>
        /// Metodo para cerrar la conexion de base de datos de la sesion
        /// </summary>
        public void TerminaConexion()
        {            
            try
            {
                Conexion.CierreConexion();
            }
            catch (Exception eTerminaConexion) { throw eTerminaConexion;}
        }

        /// <summary>
        /// Metodo para obtener el nombre de la tabla
        /// </summary>
        /// <param name="obj">Tabla</param>
        /// <returns>Nombre de la tabla</returns>
        private string NombreBD(TblBase obj)
        {
            try
            {
                string xml = SerializeTbl(obj);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                // The root element name is the serialized class name, e.g. TblQueue.
                return doc.DocumentElement.Name;                            
            }
            catch (Exception eBdSNombre) { throw eBdSNombre; }

        }     

        /// <summary>
        /// Metodo para serializar una tabla ya asignada en un XML
        /// </summary>
        /// <param name="obj">Tabla</param>
        /// <returns>Tabla en forma de string</returns>
        private string SerializeTbl(TblBase obj) {
            try
            {
                // Fields are serialized in declaration order, which fixes column order in CREATE,
                // INSERT and the default select list.
                XmlSerializer xs = new XmlSerializer(obj.GetType());
                TextWriter xw = null;
                UTF8Encoding encoding = new UTF8Encoding();
                MemoryStream cs = new MemoryStream();

                xw = new StreamWriter(cs, encoding);
                xs.Serialize(xw, obj);

                int ln = (int)cs.Length;
                Byte[] bCS = new Byte[ln];

                cs.Seek(0, SeekOrigin.Begin);
                cs.Read(bCS, 0, ln);

                // Bytes from the stream include the UTF-8 BOM the StreamWriter writes; Trim
                // removes it so LoadXml accepts the text.
                return encoding.GetString(bCS).Trim();
                
            }catch(Exception exSerial){ throw exSerial; }                               
        }

        /// <summary>
        /// Metodo para crear el query del datatable 
        /// </summary>
        /// <param name="obj">Tabla</param>
        /// <returns>Query para consultar</returns>
        private string QueryTable(TblBase obj) {
            
            try
            {                                                                           
                string QueryC = "CREATE TABLE tbl (cmps)";

                string xml = SerializeTbl(obj);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                string campos = "";

                XmlElement xE = doc.DocumentElement;
                TblNombre = xE.Name;
                
                QueryC = QueryC.Replace("tbl", "ds_" + TblNombre);

                foreach (XmlElement xE2 in xE)
                {
                    campos += xE2.Name + " ";
                    campos += xE2.GetElementsByTagName(BD_Tipo)[0].InnerText + " ";
                    // The case-sensitive "nvarchar" match means only lowercase type names get a
                    // length; PrimaryKey and AllowNull compare against the lowercase XML booleans.
                    campos += (xE2.GetElementsByTagName(BD_Tipo)[0].InnerText == "nvarchar") ? "(" + xE2.GetElementsByTagName(BD_Tamaño)[0].InnerText + ") " : "";
                    campos += (xE2.GetElementsByTagName(BD_PrimaryKey)[0].InnerText == "true") ? "PRIMARY KEY " : "";
                    campos += (xE2.GetElementsByTagName(BD_AllowNull)[0].InnerText == "false") ? "NOT NULL," : ",";                    
                }

                // Trims the trailing comma; a definition with no fields makes Substring throw.
                QueryC = QueryC.Replace("cmps", campos.Substring(0, campos.Length -1));
                                
                return QueryC;
            }
            catch (Exception eTblQuery) { throw eTblQuery; }
        }

        /// <summary>
        /// Metodo para generar un obtener los campos y valores del filtro
        /// </summary>
        /// <param name="obj">Filtro que se envio por parametros</param>
        /// <returns>Filtro</returns>        
        private string FiltroQuery(TblBase obj) {            
            try
            {
                string dc = SerializeTbl(obj);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(dc);
                
                string Filtro = "";

                XmlElement xE = doc.DocumentElement;
                foreach (XmlElement xE2 in xE)
                {
                    //Si el texto del valor no es vacio
                    if ((xE2.GetElementsByTagName(BD_Valor).Count > 0) && (xE2.GetElementsByTagName(BD_Valor)[0].InnerText.Length > 0))
                    {
                        switch (xE2.GetElementsByTagName(BD_Tipo)[0].InnerText.ToUpper())
                        {
                            case "NVARCHAR": Filtro += xE2.Name + " = '" + xE2.GetElementsByTagName(BD_Valor)[0].InnerText.Replace("'", "''") + "' and "; break;
                            case "DATETIME": Filtro += xE2.Name + " = convert(datetime,'" + xE2.GetElementsByTagName(BD_Valor)[0].InnerText.Replace("'", "''") + "') and "; break;
                            default: Filtro += xE2.Name + " = " + ValorNumerico(xE2.GetElementsByTagName(BD_Valor)[0].InnerText) + " and "; break;
                        }
                    }
                }
                if (Filtro.Length > 0)
                {
                    // Removes the final " and " (5 characters), e.g. "A = 1 and B = 'x' and "
                    // becomes "A = 1 and B = 'x'". An empty result means no filter.
                    return Filtro.Substring(0, Filtro.Length - 5);
                }
                else { return Filtro; }
            }
            catch (Exception filtroEx) { throw filtroEx; }
        }

        /// <summary>
        /// Convierte el valor de un campo numerico a su representacion literal
        /// </summary>
        /// <param name="valor">Valor del campo</param>
        /// <returns>Valor numerico en formato invariante</returns>
        private static string ValorNumerico(string valor)
        {
            // Invariant culture keeps the decimal point as "." whatever the machine locale, e.g.
            // "1.50" parses to 1.50 and is written as 1.50.
            decimal numero = decimal.Parse(valor.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            return numero.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Metodo para generar un query con los campos a mostrar en el select
        /// </summary>
        /// <param name="obj">Campos a mostrar en el select</param>
        /// <returns>Query con los campos a mostrar</returns>                   
        private string MuestraQuery(TblBase obj) {
            try
            {
                string ms = SerializeTbl(obj);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(ms);

                string Muestra = "";

                XmlElement xE = doc.DocumentElement;
                foreach (XmlElement xE2 in xE)
                {
                    // A field is selected only when its Tipo is "S" in any case, so a caller marks
                    // columns to show by setting Tipo to "S" on the display object.
                    if ((xE2.GetElementsByTagName(BD_Valor).Count > 0) && (xE2.GetElementsByTagName(BD_Tipo)[0].InnerText.ToUpper().Equals("S")))
                    {
                        Muestra += xE2.Name + ",";
                    }
                }
                return Muestra.Length > 0 ? (Muestra.Substring(0, Muestra.Length - 1)) : Muestra;
            }
            catch (Exception mustraEx) { throw mustraEx; }
        }

        /// <summary>
        /// Metodo para armar la query de actualizacion
        /// </summary>
        /// <param name="obj">Valores que se van a actualizar con sentencia Update</param>
        /// <returns>Query con los valores a actualizar</returns>        
        private string CamposActualiza(TblBase obj) {
            try
            {              
                string QueryC = "";
                string xml = SerializeTbl(obj);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                string campos = "";

                XmlElement xE = doc.DocumentElement;
                QueryC = QueryC.Replace("tbl", "ds_" + TblNombre);

                foreach (XmlElement xE2 in xE)
                {
                    campos += xE2.Name + " ";
                    campos += xE2.GetElementsByTagName(BD_Tipo)[0].InnerText + " ";
                    campos += (xE2.GetElementsByTagName(BD_Tipo)[0].InnerText == "nvarchar") ? "(" + xE2.GetElementsByTagName(BD_Tamaño)[0].InnerText + ") " : "";
                    campos += (xE2.GetElementsByTagName(BD_PrimaryKey)[0].InnerText == "true") ? "PRIMARY KEY " : "";
                    campos += (xE2.GetElementsByTagName(BD_AllowNull)[0].InnerText == "false") ? "NOT NULL," : ",";
                }
                QueryC = QueryC.Replace("cmps", campos.Substring(0, campos.Length - 1));
                return QueryC;
            }
            catch (Exception exCA) { throw exCA; }
        }

        /// <summary>
        /// Metodo para generar la query para actualizar un registro
        /// </summary>
        /// <param name="camposActualizar">Valores a actualizar</param>
        /// <param name="Filtro">Campo y valor que son utilizados en el filtro</param>
        /// <returns>Query que hara la sentencia de actualizacion</returns>        
        private string QueryUpdate(TblBase camposActualizar, TblBase Filtro) {
            try
            {
                string QueryUpdate = "Update " + TblNombre + "set campos where filtro";

                if (camposActualizar == null && Filtro == null)
                {
                    QueryUpdate = "";
                }
                else
                {
                    if (camposActualizar == null)
                        QueryUpdate = "";
                    else
                        QueryUpdate = QueryUpdate.Replace("where filtro", "");

                    QueryUpdate = QueryUpdate.Replace("campos", CamposActualiza(camposActualizar));

                    if (FiltroQuery(Filtro) != "")
                    {
                        QueryUpdate = QueryUpdate.Replace("filtro", FiltroQuery(Filtro));
                    }
                    else
                    {
                        QueryUpdate = QueryUpdate.Replace(" where filtro", "");
                    }
                }

                return QueryUpdate;
            }
            catch (Exception exQU) { throw exQU; }
        }

        /// <summary>
        /// Metodo para generar una lista con los campos a mostrar
        /// </summary>
        /// <param name="CmpsMuestra">Campos que van a ser mostrados</param>
        /// <returns>Lista con los nombres de los campos</returns>        
        private List<string> CamposMuestra(TblBase CmpsMuestra)
        {
            try
            {
                List<string> Muestra = new List<string>();

                string ms = SerializeTbl(CmpsMuestra);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(ms);
                

                XmlElement xE = doc.DocumentElement;
                int cel = 0;
                
                foreach (XmlElement xE2 in xE)
                {
                    if ((xE2.GetElementsByTagName(BD_Valor).Count > 0) && (xE2.GetElementsByTagName(BD_Tipo)[0].InnerText.ToUpper().Equals("S")))
                    {
                        Muestra.Add(xE2.Name);
                        cel++;
                    }
                }
                // When nothing is marked, every field name is listed in declaration order,
                // matching the "*" that QueryConsulta then selects.
                if (cel < 1)
                {
                    foreach (XmlElement xE2 in xE)
                    {
                        Muestra.Add(xE2.Name);
                    }
                }

                return Muestra;
            }
            catch (Exception exCM) { throw exCM; }
        }

        /// <summary>
        /// Metodo para crear la query de consulta
        /// </summary>
        /// <param name="Desplegar">Campos a mostrar</param>
        /// <param name="Filtro">Campos y valores a filtrar</param>
        /// <returns>Query para realizar la consulta</returns>        
        private string QueryConsulta(TblBase Desplegar, TblBase Filtro) {
            try
            {
                // Results are always ordered by Prioridad; when specific columns are chosen
                // Prioridad is appended last so ordering still has the column.
                string QueryC = "Select desplegar from ds_" + TblNombre + " where filtro  order by Prioridad";
                
                if (Desplegar == null && Filtro == null)
                {
                    QueryC = QueryC.Replace("desplegar", "*");
                    QueryC = QueryC.Replace("where filtro", "");
                }
                else
                {
                    if (Desplegar == null)
                        QueryC = QueryC.Replace("desplegar", "*"); 
                    else if (Filtro == null)
                        QueryC = QueryC.Replace("where filtro", ""); 

                    if (Desplegar == null || MuestraQuery(Desplegar) == "")
                        QueryC = QueryC.Replace("desplegar", "*");
                    else
                        QueryC = QueryC.Replace("desplegar", MuestraQuery(Desplegar) + ", Prioridad ");

                    if (Filtro != null && FiltroQuery(Filtro) != "")
                        QueryC = QueryC.Replace("filtro", FiltroQuery(Filtro));
                    else
                        QueryC = QueryC.Replace("where filtro", "");

                }
                return QueryC;
            }
            catch (Exception exQC) { throw exQC; }
        }
    }
}
