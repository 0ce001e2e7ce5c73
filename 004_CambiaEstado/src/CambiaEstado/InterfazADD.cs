/*
 * Finds, adds and removes links between documents in a digital storage service and accounting
 * records kept in SQL Server, and fills in an empty validation status on stored documents.
 * CreaSesion logs in and keeps the session in the static gSession, whose guid every SetReferences
 * and RemoveAllReferencesByGuid call below uses, so it has to succeed first. It also sets
 * Globales.gEndPoint, which the constructor reads. BuscaRefsADD pages through a date-range search
 * and collects reference GUIDs into StrGUIDsRefs, which EliminaRelacion then checks against
 * AsocCFDIs and removes in batches, while AddReferences walks a reader already opened in
 * ManejoSQL. Results, counters, cancellation and errors pass through shared Globales fields such
 * as gError and gCancelado, and through the log file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using ConfigurationManagement;
using System.Data;
using System.Data.SqlClient;
using Indexer.Implement.Index;
using SaciReferences.DigitalStorageServices;
using SaciReferences.DigitalStorageDocStyleService;
using System.ServiceModel.Configuration;
using System.ServiceModel;
using UtilsCryptography;


namespace CambiaEstado
{
    /// <summary>
    /// Holds one storage client and the GUID list gathered by one search; the login session is
    /// static and so is shared by every instance.
    /// </summary>
    class InterfazADD
    {
        /// <summary>
        /// Last batch handed to RemoveAllReferencesByGuid; it is written only by EliminaRelacion.
        /// </summary>
        string[] loteGuidsPorBorrar;
        /// <summary>
        /// Comma-separated reference GUIDs built by BuscaRefsADD and read by EliminaRelacion; it
        /// stays null until a search appends something, and nothing in this class resets it, so
        /// repeated searches on one instance keep appending.
        /// </summary>
        string StrGUIDsRefs;
        /// <summary>
        /// Set only at the end of a successful CreaSesion and cleared at its start, so it is null
        /// while a login runs and after a failed one.
        /// </summary>
        public static SaciEntities.Sessions.Session gSession;
        SaciReferences.DigitalStorageServices.DigitalStorageClient DigitalStorage;
        /// <summary>
        /// The address is Globales.gEndPoint with "digitalstorage" appended, so CreaSesion must
        /// have loaded the endpoint before an instance is built.
        /// </summary>
        public InterfazADD()
        {
            DigitalStorage = new SaciReferences.DigitalStorageServices.DigitalStorageClient();            
            DigitalStorage.Endpoint.Address = new System.ServiceModel.EndpointAddress(Globales.gEndPoint + "digitalstorage");
        }

        //Creación de sesión ADD
        public static bool CreaSesion()
        {
            // Returns true only when both the login and the storing of the ObSession complete; any
            // exception is logged, gError is set and false is returned with gSession left null.
            try
            {
                //Se crea una sesión
                gSession = null;
                ConfigurationManagement.IConfigurationManagement ConfigClient = new ConfigurationManagement.Config();
                // Every service address is this value with a path appended by plain concatenation,
                // with no separator added in between.
                Globales.gEndPoint = ConfigClient.GetValueToString("ConfigurationClient", "SaciClient", "SaciEndPoint");
                //Se crea una  sesión
                SaciEntities.Sessions.Session session = new SaciEntities.Sessions.Session();
                // user and aplication must exist before the credentials and the application type
                // are written into them below.
                session.user = new SaciEntities.Sessions.User();
                session.aplication = new SaciEntities.Sessions.Aplication();

                //Se inicializa conexión
                SaciReferences.SecurityService.SecurityServicesClient proxySecurityServices = new SaciReferences.SecurityService.SecurityServicesClient();
                proxySecurityServices.Endpoint.Address = new System.ServiceModel.EndpointAddress(Globales.gEndPoint + "sacisecurity");

                //Se agregan credenciales del usuario
                session.user.name = ConfigClient.GetValueToString("ConfigurationClient", "AddViewer", "AppUser");
                session.user.password = ConfigClient.GetValueToString("ConfigurationClient", "AddViewer", "AppUserPswd");

                //Se indica el tipo de aplicación
                session.aplication.type = SaciEntities.Sessions.Type.ADDViewer;

                //Se obtiene sesión
                session = proxySecurityServices.Login(session);

                // session was replaced by the object Login returned, so the guid and user name
                // copied here are the ones from the server's reply.
                SaciEntities.Sessions.Etc.ObSession obSession = new SaciEntities.Sessions.Etc.ObSession();
                obSession.ControlTagSaci = new SaciEntities.Sessions.Etc.ControlTagSaci();
                // Globales.gGuidDSLEmpresa must already be set, as it is copied into the stored
                // session data as is.
                obSession.ControlTagSaci.GuidDSL = Globales.gGuidDSLEmpresa;
                obSession.Guid = session.guid;
                obSession.User = session.user.name;

                SaciReferences.SessionsServices.SessionServicesClient proxySaciServices = new SaciReferences.SessionsServices.SessionServicesClient();
                proxySaciServices.Endpoint.Address = new System.ServiceModel.EndpointAddress(Globales.gEndPoint + "sessions");
                // The session data is stored under the key "ObSession" for this login.
                proxySaciServices.SetValueObSession(session, "ObSession", obSession);
                // Assigned only after SetValueObSession returns, so a failure there still leaves
                // gSession null.
                gSession = session;

                return true;
            }
            catch (Exception Error)
            {
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nError en inicio de sesión: " + Error.Message);
                Globales.gError = "Hubo errores en el proceso revisa la bitácora";
                return false;
            }
        }

        /// <summary>
        /// Returns "" when the search finishes, the gError text when an exception occurs, or the
        /// cancellation message; the GUIDs found end up in StrGUIDsRefs.
        /// </summary>
        public string BuscaRefsADD()
        {
            try
            {
                int Encontrados = 0;
                // Both dates accept "/" or "-" and are sent as ticks; the end day is pushed to
                // 23:59:59.9, which is 86,399.9 seconds or 863,999,000,000 ticks after its
                // midnight, so documents from the whole last day fall inside the range.
                string strADDSTR = "\"fecha:[" + DateTime.Parse(Globales.gFechaIni.Replace("/", "-")).Ticks.ToString() + " TO " + DateTime.Parse(Globales.gFechaFin.Replace("/", "-")).AddHours(23).AddMinutes(59).AddSeconds(59.9).Ticks.ToString() + "]\"";
                SaciReferences.DigitalStorageServices.Paging Pag = new SaciReferences.DigitalStorageServices.Paging();
                Pag.beginRange = 0;
                // The first page covers 0 to gPagin; later pages move forward by gPagin each.
                Pag.endRange = Globales.gPagin;
                var rowsADD = DigitalStorage.SearchDocumentMultipleValues(Globales.gGuidDSLEmpresa, strADDSTR, "", false, Pag, SaciReferences.DigitalStorageServices.SortFieldType.fecha, true);
                // A null first result or a cancellation skips the loop and leaves StrGUIDsRefs as
                // it was.
                if (rowsADD != null && !Globales.gCancelado)
                {
                    // Paging stops on an empty page, a null page or a cancellation.
                    while (rowsADD.rows.Count() > 0 && !Globales.gCancelado)
                    {
                        // Running total over all pages, shown on the main form after each page.
                        Encontrados += rowsADD.rows.Count();
                        Globales.frmPrincipal.fCambiaNomAvance("Documentos encontrados: " + Encontrados.ToString());
                        foreach (var Row in rowsADD.rows)
                        {
                            // Each row is a JSON list of index terms; the term named
                            // "documentreferences" is matched without regard to case, and rows
                            // without it are skipped.
                            var documentReferencesTerm = JsonConvert.DeserializeObject<List<IndexTerm>>(Row).Where(x => x.Name.ToLower() == "documentreferences").FirstOrDefault();
                            if (documentReferencesTerm != null)
                            {
                                var referencias = JsonConvert.DeserializeObject<List<SaciReferences.DigitalStorageDocStyleService.MetadataDocumentRef>>(documentReferencesTerm.Value);
                                // A trailing comma is added for every document that has the term,
                                // even when no reference matches "Contabilidad": refs A and B then
                                // none give "A,B,,", trimmed below to "A,B,", so EliminaRelacion
                                // gets an empty entry that ValidateReferencesList drops.
                                StrGUIDsRefs += string.Join(",", referencias.Where(z => z.ApplicationType.ToString() == "Contabilidad").Select(x => x.Guid).ToList()) + ",";
                            }
                        }
                        Pag.beginRange = Pag.endRange;
                        // With gPagin 100 the pages run 0–100, 100–200, 200–300, each starting
                        // where the last one ended.
                        Pag.endRange = Pag.endRange + Globales.gPagin;
                        rowsADD = DigitalStorage.SearchDocumentMultipleValues(Globales.gGuidDSLEmpresa, strADDSTR, "", false, Pag, SaciReferences.DigitalStorageServices.SortFieldType.fecha, true);

                        if (rowsADD == null)
                        { 
                            break ;
                        }

                    }
                    // Only the final comma is removed; empty entries left by documents with no
                    // matching references stay.
                    if (StrGUIDsRefs != null && StrGUIDsRefs != "")
                    {
                        //Elimina la última ,
                        try
                        {
                            // The string is non-empty here, so the length is at least 1 and the
                            // cut never goes below zero.
                            StrGUIDsRefs = StrGUIDsRefs.Substring(0, StrGUIDsRefs.Length - 1);
                        }
                        catch {
                            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nError en la concatenacion de GUIDs: " + StrGUIDsRefs);
                        }
                    }
                }

            }
            catch (Exception error)
            {
                // On failure the GUIDs gathered so far stay in StrGUIDsRefs untrimmed, and the log
                // gets a hint to lower the configured parameters.
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nPosible solución: ");
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nReduzca los parametros en UtilConfiguration.config,  este se ubica comunmente en C:\\Program Files (x86)\\Velrilor\\Reconstruye Asociacion");
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nError en la consulta al ADD: " + error.Message);
                Globales.gError = "Hubo errores en el proceso revisa la bitácora";
                return Globales.gError;
            }
            // Checked after the loop, so a cancelled search still keeps the GUIDs collected before
            // it stopped.
            if (Globales.gCancelado == true)
                return "Proceso detenido por el usuario";         
            return "";
        }
        /// <summary>
        /// Loads contaAsocs into TempAsocTool, runs spFixAddReferences over the date range and sets
        /// gTotalInsertados to the number of ToolLog rows that run wrote.
        /// </summary>
        internal void AddReferencesSQL(DataTable contaAsocs)
        {
            // Both connection strings must be obtained; if either fails, only gError is set.
            if (!Globales.getConnectionString() || !Globales.getOMConnectionString())
            {
                Globales.gError = "Ocurrio un error al obtener la conexion al ADD";
                return;
            }
            // ToolLog is emptied first so the row count read later belongs to this run only.
            ManejoSQL.EjecutaQueryReturnRes("TRUNCATE TABLE ToolLog", Globales.OMConStr);
            ManejoSQL.fillTableInDB("TempAsocTool", Globales.OMConStr, contaAsocs, 10);

            // gError is not cleared on entry, so an error left by an earlier step also stops the
            // method here.
            if (Globales.gError != "")
                return;
            DateTime fechaDesde = DateTime.Parse(Globales.gFechaIni);
            // Unlike BuscaRefsADD, the dates are parsed as they are and passed to the procedure as
            // eight-digit yyyyMMdd text.
            DateTime fechaHasta = DateTime.Parse(Globales.gFechaFin);

            List<IDataParameter> parameters = new List<IDataParameter> {
                new SqlParameter("@GuidDSLEmpresa", Globales.gGuidDSLEmpresa),
                new SqlParameter("@Empresa", Globales.gNombreEmpresa),
                new SqlParameter("@RFC", Globales.gRFCEmpresa),
                new SqlParameter("@FechaInicio", fechaDesde.ToString("yyyyMMdd")),
                new SqlParameter("@FechaFin", fechaHasta.ToString("yyyyMMdd"))
            };
            DataTable processResult = ManejoSQL.ejecutaStoredProcedure("spFixAddReferences", parameters, Globales.OMConStr);
            if (processResult.Rows.Count > 0 && Globales.gError == "")
            {
                // The first column of the first result row is taken as the run's process GUID,
                // used to pick its ToolLog rows.
                String processGuid = processResult.Rows[0].ItemArray[0].ToString();
                DataTable processLogResult = ManejoSQL.EjecutaQueryReturnRes("SELECT DetalleOperacion FROM ToolLog WHERE GuidProcess = '" + processGuid.Replace("'", "''") + "'"
                     , Globales.OMConStr);
                // Overwrites the counter with this run's count instead of adding to it.
                Globales.gTotalInsertados = processLogResult.Rows.Count;
                List<string> detailOperations = processLogResult.AsEnumerable().Select(x => x.Field<string>("DetalleOperacion")).ToList();
                // All detail lines of the run go into the log as one entry joined by "|".
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, String.Join("|", detailOperations) );
            }
            ManejoSQL.EjecutaQueryReturnRes("TRUNCATE TABLE ToolLog", Globales.OMConStr);
        }

        /// <summary>
        /// Copies the distinct GuidRef values of AsocCFDIs into TempAsocToolAccountingPol and runs
        /// spFixDelReferences, setting gTotalBorrados to the ToolLog rows that run wrote.
        /// </summary>
        internal void EliminaRelacionSQL()
        {
            if ( !Globales.getConnectionString() || !Globales.getOMConnectionString())
            {
                Globales.gError = "Ocurrio un error al obtener la conexion al ADD, consulte la bitacora para mas información";
                return;
            }
            ManejoSQL.EjecutaQueryReturnRes("TRUNCATE TABLE ToolLog", Globales.OMConStr);
            // The GUIDs are read through ManejoSQL.vConnectionString, a different connection from
            // the one that receives them.
            DataTable guidTable = ManejoSQL.EjecutaQueryReturnRes("SELECT DISTINCT GuidRef FROM AsocCFDIs WITH(NOLOCK) ", ManejoSQL.vConnectionString);

            if (Globales.gError != "")
                return;
            
            // The whole result of the query above is copied into the temporary table; it is
            // skipped if the read set gError.
            ManejoSQL.fillTableInDB("TempAsocToolAccountingPol", Globales.OMConStr, guidTable, 1);
            if (Globales.gError != "")
                return;
            DateTime fechaDesde = DateTime.Parse(Globales.gFechaIni);
            DateTime fechaHasta = DateTime.Parse(Globales.gFechaFin);

            List<IDataParameter> parameters = new List<IDataParameter> {
                new SqlParameter("@GuidDSLEmpresa", Globales.gGuidDSLEmpresa),
                new SqlParameter("@Empresa", Globales.gNombreEmpresa),
                new SqlParameter("@RFC", Globales.gRFCEmpresa),
                new SqlParameter("@FechaInicio", fechaDesde.ToString("yyyyMMdd")),
                new SqlParameter("@FechaFin", fechaHasta.ToString("yyyyMMdd"))
            };
            // Same parameters as in AddReferencesSQL, so both procedures work over the same
            // company and date range.
            DataTable processResult = ManejoSQL.ejecutaStoredProcedure("spFixDelReferences", parameters, Globales.OMConStr); 
            if (processResult.Rows.Count > 0 && Globales.gError == "")
            {
                String processGuid = processResult.Rows[0].ItemArray[0].ToString();
                DataTable processLogResult = ManejoSQL.EjecutaQueryReturnRes("SELECT DetalleOperacion FROM ToolLog WHERE GuidProcess = '" + processGuid.Replace("'", "''") + "'"
                     , Globales.OMConStr);
                // Overwrites the counter with this run's count instead of adding to it.
                Globales.gTotalBorrados = processLogResult.Rows.Count;
                List<string> detailOperations = processLogResult.AsEnumerable().Select(x => x.Field<string>("DetalleOperacion")).ToList();
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, String.Join("|", detailOperations) );
            }
            ManejoSQL.EjecutaQueryReturnRes("TRUNCATE TABLE ToolLog", Globales.OMConStr);
        }
        /// <summary>
        /// Deletes, in batches of gRemove, the references found by BuscaRefsADD that no AsocCFDIs
        /// row points to, and returns gError, which is "" on success.
        /// </summary>
        public string EliminaRelacion()
        {
            if (StrGUIDsRefs != null)
            {
                // A table variable in one batch holds every collected GUID; 36 characters fits a
                // GUID in text form.
                string queryGuidsSinAsociacion = "DECLARE @ResADD TABLE(GUIDDoto nvarchar(36)) ";
                foreach (string GuidDoc in StrGUIDsRefs.Split(','))
                {
                    // Single quotes are doubled, and empty entries from the collected list are
                    // inserted as empty strings.
                    queryGuidsSinAsociacion += " INSERT INTO @ResADD VALUES ('" + GuidDoc.Replace("'", "''") + "') ";
                }
                // DISTINCT removes GUIDs referenced by more than one document, and the
                // case-sensitive collation means a GUID differing only in letter case from an
                // AsocCFDIs value is treated as unassociated.
                queryGuidsSinAsociacion += "select DISTINCT * from  @ResADD where GUIDDoto COLLATE Modern_Spanish_CS_AS not in (select distinct GuidRef from AsocCFDIs)";
                // An empty return means the query ran and ManejoSQL.vSQLDataReader holds its rows.
                Globales.gError = ManejoSQL.EjecutaQuery(queryGuidsSinAsociacion);
                if (Globales.gError == "")
                {
                    try
                    {
                        List<string> guidsPorBorrar = new List<string>();
                        ManejoSQL.vSQLDataReader.Read();
                        // i is the position of the current row in the batch being built, starting
                        // at 1.
                        int i = 1;
                        AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nReferencias a borradas:");
                        do
                        {
                            guidsPorBorrar.Add(ManejoSQL.vSQLDataReader.GetString(0));
                            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n" + ManejoSQL.vSQLDataReader.GetString(0));
                            // With gRemove 3, the third row sends the batch, i is set to 0 and
                            // then raised to 1 for the next row.
                            if (i == Globales.gRemove)
                            {
                                // The counter adds only the non-empty GUIDs of the batch, the ones
                                // that ValidateReferencesList keeps.
                                Globales.gTotalBorrados = Globales.gTotalBorrados + guidsPorBorrar.Count(x => x != "");
                                Globales.frmPrincipal.fCambiaNomAvance("Documentos encontrados: " + Globales.gTotalBorrados.ToString());
                                // The filtered list replaces the batch; if only empty entries were
                                // in it, no removal call is made.
                                guidsPorBorrar = ValidateReferencesList(guidsPorBorrar);
                                if (guidsPorBorrar.Count > 0)
                                {
                                    loteGuidsPorBorrar = guidsPorBorrar.ToArray();
                                    guidsPorBorrar.Clear();
                                    // Needs gSession from a successful CreaSesion; with it null
                                    // this throws and the catch below reports the error.
                                    DigitalStorage.RemoveAllReferencesByGuid(gSession.guid, loteGuidsPorBorrar);
                                }
                                i = 0;
                            }
                            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "");
                            i++;
                        } while (ManejoSQL.vSQLDataReader.Read() && Globales.gCancelado == false);

                        // Sends the rows left after the last full batch: with gRemove 3 and 7
                        // rows, batches go out after rows 3 and 6, i ends at 2 and row 7 is sent
                        // here; a cancellation skips it, but batches already sent stay removed.
                        if (i > 1 && !Globales.gCancelado)
                        {
                            Globales.gTotalBorrados = Globales.gTotalBorrados + guidsPorBorrar.Count(x => x != "");
                            Globales.frmPrincipal.fCambiaNomAvance("Documentos encontrados: " + Globales.gTotalBorrados.ToString());
                            guidsPorBorrar = ValidateReferencesList(guidsPorBorrar);
                            if (guidsPorBorrar.Count > 0)
                            {
                                loteGuidsPorBorrar = guidsPorBorrar.ToArray();
                                guidsPorBorrar.Clear();
                                DigitalStorage.RemoveAllReferencesByGuid(gSession.guid, loteGuidsPorBorrar);
                            }
                            i = 1;
                        }

                    }
                    catch (Exception error)
                    {

                        // Batches sent before the failure are not undone; the log gets the error
                        // and a hint to lower the configured parameters.
                        AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nPosible solución: ");
                        AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nReduzca los parametros em UtilConfiguration.config,  este se ubica comunmente en C:\\Program Files (x86)\\Velrilor\\Reconstruye Asociacion");
                        AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nError en la eliminación: " + error.Message);
                        Globales.gError = "Hubo errores en el proceso revisa la bitácora";
                    }
                }
            }
            else
            {
                // StrGUIDsRefs is null when BuscaRefsADD found nothing or was not run on this
                // instance.
                Globales.gError = "No hay referencias por borrar";
            }
            // When nothing was removed and an error is set, including an empty query result that
            // makes the first GetString throw, the message is replaced with the no-references
            // text.
            if (Globales.gTotalBorrados < 1 && Globales.gError != "")
            {
                Globales.gError = "No hay referencias por borrar";
            }
            // Cancellation overrides any other message.
            if (Globales.gCancelado == true)
                Globales.gError = "Proceso detenido por el usuario";
            

            return Globales.gError;
        }

        /// <summary>
        /// Returns a new list with exact empty strings removed, in the original order; the input
        /// list is left unchanged.
        /// </summary>
        private List<string> ValidateReferencesList(List<string> listToValidate)
        {
            List<string> validatedList = new List<string>();
            for (int i=0; i<listToValidate.Count; i++)
            {
                if (listToValidate[i] != "")
                {
                    validatedList.Add(listToValidate[i]);
                }
            }
            return validatedList;
        }

        /// <summary>
        /// Adds storage references for each row of a reader opened earlier on
        /// ManejoSQL.vSQLDataReader, skipping rows whose document already has the reference and
        /// sending SetReferences every gInsert queued rows.
        /// </summary>
        public void AddReferences()
        {
            // i is one more than the number of found rows since the last send.
            int i = 1;
            string StrADDSTR = string.Empty;
            SaciReferences.DigitalStorageServices.Paging Pag = new SaciReferences.DigitalStorageServices.Paging();
            Pag.beginRange = 0;
            // A page of 0 to 1 asks only for the first match, which is all the checks below need.
            Pag.endRange = 1;
            // This first Read positions the reader; the do-while below handles that row before
            // reading the next.
            if (ManejoSQL.vSQLDataReader.Read() == false)
            {
                Globales.gError = "No hay documentos a procesar en el rango solicitado";
            }
            else
            {
                try
                {
                    // References queued for the next SetReferences call; cleared after each send.
                    List<SaciReferences.DigitalStorageServices.MetadataDocumentRefs> DocumentREFs = new List<SaciReferences.DigitalStorageServices.MetadataDocumentRefs>();
                    do
                    {
                        //Busca registro por GUID original y GUID de la nueva factura
                        StrADDSTR = "\"uuid:" + ManejoSQL.vSQLDataReader.GetString(1) + "\" \"DocumentReferences:" + ManejoSQL.vSQLDataReader.GetString(0) + "\"";
                        // The query asks for the document with this uuid that already carries
                        // column 0 as a reference; any match means the row is already linked and
                        // is skipped.
                        var rowsADD = DigitalStorage.SearchDocumentMultipleValues(Globales.gGuidDSLEmpresa, StrADDSTR, "", false, Pag, SaciReferences.DigitalStorageServices.SortFieldType.fecha, true);
                        //Se verifica que no encuentre guid
                        if (rowsADD == null || rowsADD.rows.Count() == 0)
                        {
                            //Busca registro en el ADD por GUID de la nueva factura
                            StrADDSTR = "\"uuid:" + ManejoSQL.vSQLDataReader.GetString(1) + "\"";
                            // Filled only when the second search finds the document.
                            SaciReferences.DigitalStorageServices.MetadataDocumentRef DocumentREF = new SaciReferences.DigitalStorageServices.MetadataDocumentRef();
                            rowsADD = DigitalStorage.SearchDocumentMultipleValues(Globales.gGuidDSLEmpresa, StrADDSTR, "", false, Pag, SaciReferences.DigitalStorageServices.SortFieldType.fecha, true);
                            //Si encuentra guid se procede a colocar la referencia
                            if (rowsADD != null && rowsADD.rows.Count() > 0)
                            {
                                var Refs = new SaciReferences.DigitalStorageServices.MetadataDocumentRefs();
                                // Column 0 is the GUID being linked and also the value the first
                                // search looked for.
                                DocumentREF.Guid = ManejoSQL.vSQLDataReader.GetString(0);
                                DocumentREF.AggregationType = SaciReferences.DigitalStorageServices.MetadataDocumentRefAggregationType.Related;
                                // Column 2 equal to "2" builds the comment from columns 4, 9, 8
                                // and 7 with type Contability; any other value uses columns 3, 5,
                                // 6 and 7 with type Accounting.
                                if (ManejoSQL.vSQLDataReader.GetString(2) == "2")//Si es documento bancario (cheque, depósito, egreso o ingreso)
                                {
                                    DocumentREF.Comment = ManejoSQL.vSQLDataReader.GetString(4) + ", tipo: " + ManejoSQL.vSQLDataReader.GetString(9) + ", cuenta: " + ManejoSQL.vSQLDataReader.GetString(8) + ", folio: " + ManejoSQL.vSQLDataReader.GetValue(7).ToString() + ", empresa: " + Globales.gEmpresa + ", guid: " + ManejoSQL.vSQLDataReader.GetString(0);
                                    DocumentREF.ApplicationType = SaciReferences.DigitalStorageServices.MetadataDocumentRefApplicationType.Contability;
                                    // The log line repeats the comment with tabs and without the
                                    // company name.
                                    AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n" + ManejoSQL.vSQLDataReader.GetString(4) + ",\ttipo: " + ManejoSQL.vSQLDataReader.GetString(9) + ",\tcuenta: " + ManejoSQL.vSQLDataReader.GetString(8) + ",\tfolio: " + ManejoSQL.vSQLDataReader.GetValue(7).ToString() + ",\tguid: " + ManejoSQL.vSQLDataReader.GetString(0));
                                }
                                else //Si es póliza
                                {
                                    DocumentREF.Comment = ManejoSQL.vSQLDataReader.GetString(3) + ", ejercicio: ";
                                    DocumentREF.Comment += ManejoSQL.vSQLDataReader.GetValue(5).ToString() + ", periodo: ";
                                    DocumentREF.Comment += ManejoSQL.vSQLDataReader.GetValue(6).ToString() + ", número: ";
                                    DocumentREF.Comment += ManejoSQL.vSQLDataReader.GetValue(7).ToString() + ", empresa: ";
                                    DocumentREF.Comment += Globales.gEmpresa + ", guid: ";
                                    DocumentREF.Comment += ManejoSQL.vSQLDataReader.GetString(0);
                                    DocumentREF.ApplicationType = SaciReferences.DigitalStorageServices.MetadataDocumentRefApplicationType.Accounting;
                                    AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n" + ManejoSQL.vSQLDataReader.GetString(3) + ",\tejercicio: " + ManejoSQL.vSQLDataReader.GetValue(5).ToString() + ",\tperiodo: " + ManejoSQL.vSQLDataReader.GetValue(6).ToString() + ",\tnúmero: " + ManejoSQL.vSQLDataReader.GetValue(7).ToString() + ",\tguid: " + ManejoSQL.vSQLDataReader.GetString(0));
                                }
                                //Guid del documento obtenido de la búsqueda realizada en el ADD
                                var guidTerm = JsonConvert.DeserializeObject<List<IndexTerm>>(rowsADD.rows.First()).Where(x => x.Name.ToLower() == "guid" || x.Name.ToLower() == "guiddocument").FirstOrDefault();
                                // The stored document's GUID comes from the first hit's term named
                                // "guid" or "guiddocument"; without one, the row is not queued.
                                if (guidTerm != null)
                                {
                                    Refs.Guid = guidTerm.Value;
                                    Refs.Reference = DocumentREF;
                                    DocumentREFs.Add(Refs);
                                }

                                i++;
                                // With gInsert 50, the 50th found row makes i 51, adds 50 to the
                                // total, sends the batch and sets i back to 1.
                                if (i == Globales.gInsert + 1)
                                {
                                    Globales.gTotalInsertados = Globales.gTotalInsertados + i - 1;
                                    Globales.frmPrincipal.fCambiaNomAvance("Documentos encontrados: " + Globales.gTotalInsertados.ToString());
                                    DigitalStorage.SetReferences(gSession.guid, DocumentREFs.ToArray());
                                    DocumentREFs.Clear();
                                    i = 1;
                                }
                            }
                        }
                    } while (ManejoSQL.vSQLDataReader.Read() && Globales.gCancelado == false);
                    // Sends what is left: with gInsert 50 and 120 found rows, batches of 50 and 50
                    // go out in the loop and the last 20 here, unless the run was cancelled.
                    if (i > 1 && !Globales.gCancelado)
                    {
                        Globales.gTotalInsertados = Globales.gTotalInsertados + i - 1;
                        Globales.frmPrincipal.fCambiaNomAvance("Documentos encontrados: " + Globales.gTotalInsertados.ToString());
                        DigitalStorage.SetReferences(gSession.guid, DocumentREFs.ToArray());
                        DocumentREFs.Clear();
                        i = 1;
                    }
                    // Clears any earlier error once every row was handled without an exception.
                    Globales.gError = "";

                }
                catch (Exception error)
                {
                    AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nPosible solución: ");
                    AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nReduzca los parametros em UtilConfiguration.config,  este se ubica comunmente en C:\\Program Files (x86)\\Velrilor\\Reconstruye Asociacion");
                    AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nError en la inserción: " + error.Message);
                    Globales.gError = "Hubo errores en el proceso revisa la bitácora";
                }
            }
            // gTotalInsertados is not reset in this method, so this check sees whatever total the
            // caller started with.
            if (Globales.gTotalInsertados < 1 && Globales.gError == "")
            {
                Globales.gError = "No hay referencias por agregar";
            }
            // Cancellation overrides any other message.
            if (Globales.gCancelado == true)
                Globales.gError = "Proceso detenido por el usuario";

        }

        /// <summary>
        /// Fixes the empty status in two places and leaves the combined count in
        /// gTotalValidationFixed.
        /// </summary>
        public void fixValidezEstatusRegistros()
        {
            // All three connection strings must be obtained before any table is touched.
            if(!Globales.getConnectionString() || !Globales.getDMConnectionString() || !Globales.getOMConnectionString())
            {
                Globales.gError = "Ocurrio un error al obtener la conexion al ADD, consulte la bitacora para mas información";
                return;
            }
            // Reset here so the counter adds up only the two tables below.
            Globales.gTotalValidationFixed = 0;
            // Documents joined to Comprobante are fixed through the DM connection, then those
            // joined to Retenciones through the OM connection.
            fixValidateStatusInTable(Globales.DMConStr, "Comprobante");
            fixValidateStatusInTable(Globales.OMConStr, "Retenciones");            
        }

        private void fixValidateStatusInTable(string connectionString, string table)
        {
            // ToolLog is emptied first so the count read later holds only this run's rows.
            ManejoSQL.EjecutaQueryReturnRes("TRUNCATE TABLE ToolLog", connectionString);
            // A TOP 1 check decides whether there is anything to fix before the log insert and the
            // update run. The date window in the WHERE clause is the requested range, from the
            // start day at 00:00:00 to the end day at 23:59:59.
            string fechaDesde = DateTime.Parse(Globales.gFechaIni).ToString("yyyy-MM-dd");
            string fechaHasta = DateTime.Parse(Globales.gFechaFin).ToString("yyyy-MM-dd");
            // SET DATEFORMAT YMD makes the server read the yyyy-MM-dd literals as year, month, day
            // whatever the session language.
            DataTable result = ManejoSQL.EjecutaQueryReturnRes(
                @"SET DATEFORMAT YMD; 
                SELECT TOP 1 D.GuidDocument FROM [Documento] D 
                INNER JOIN [" + table + @"] C ON D.GuidDocument = C.GuidDocument 
                WHERE D.TIMESTAMP BETWEEN '" + fechaDesde + @" 00:00:00'AND '" + fechaHasta + @" 23:59:59' AND (MetadataEstatusApp IS NULL OR MetadataEstatusApp = '') AND (ValidationStatus IS NULL OR ValidationStatus = '') AND (C.UUID IS NOT NULL)", 
                connectionString);
            // A new GUID tags this run's ToolLog rows so they can be counted after the update.
            string logId = Guid.NewGuid().ToString();
            // When the check finds nothing, neither the log insert nor the update runs.
            if (result != null && result.Rows.Count > 0)
            {
                // The log rows are written before the update because the same WHERE clause matches
                // no rows once both status columns are filled; each row's detail is the document
                // GUID and the UUID joined by " - ".
                ManejoSQL.EjecutaQueryReturnRes( 
                    @"SET DATEFORMAT YMD; 
                    INSERT INTO ToolLog (GuidProcess,NombreEmpresa,RFC,RangoFechas,Operacion,FechaEjecucion,DetalleOperacion,TotalReferencias,FechaFinEjecucion)
                    SELECT '"+logId+"', '"+(Globales.gNombreEmpresa ?? "").Replace("'", "''")+"','"+(Globales.gRFCEmpresa ?? "").Replace("'", "''")+"','"+(Globales.gFechaIni ?? "").Replace("'", "''")+"-"+(Globales.gFechaFin ?? "").Replace("'", "''")+@"',
                    'Arregla registros cuyo valor del Estatus es vacío','"+DateTime.Now.ToString()+@"', ISNULL(CONVERT(VARCHAR(36),D.GuidDocument),'') + ' - ' + ISNULL(CONVERT(VARCHAR(36),C.UUID),'')  ,1,'"+DateTime.Now.ToString()+@"'
                    FROM [Documento] D 
                    INNER JOIN [" + table + @"] C ON D.GuidDocument = C.GuidDocument 
                    WHERE D.TIMESTAMP BETWEEN '" + fechaDesde + @" 00:00:00' AND '" + fechaHasta + @" 23:59:59' AND (MetadataEstatusApp IS NULL OR MetadataEstatusApp ='') AND (ValidationStatus IS NULL OR ValidationStatus = '') AND (C.UUID IS NOT NULL)",
                    connectionString);
                
                // Sets ValidationStatus to 'OK' and MetadataEstatusApp to 'Timbrado' on the rows
                // just logged.
                ManejoSQL.EjecutaQueryReturnRes(
                     @"SET DATEFORMAT YMD;
                    UPDATE [Documento] SET ValidationStatus = 'OK' ,MetadataEstatusApp = 'Timbrado' FROM [Documento] D INNER JOIN [" + table + @"] C 
                    ON D.GuidDocument = C.GuidDocument
                    WHERE D.TIMESTAMP BETWEEN '" + fechaDesde + @" 00:00:00' AND '" + fechaHasta + @" 23:59:59' AND (D.MetadataEstatusApp IS NULL OR D.MetadataEstatusApp ='') AND (D.ValidationStatus IS NULL OR D.ValidationStatus = '') AND C.UUID IS NOT NULL",
                    connectionString);

                DataTable processLogResult = ManejoSQL.EjecutaQueryReturnRes("SELECT DetalleOperacion FROM ToolLog WHERE GuidProcess = '" + logId + "'"
                     , connectionString);
                // Added rather than assigned, so 3 rows fixed in Comprobante and 2 in Retenciones
                // leave a total of 5.
                Globales.gTotalValidationFixed += processLogResult.Rows.Count;

                List<string> detailOperations = processLogResult.AsEnumerable().Select(x => x.Field<string>("DetalleOperacion")).ToList();
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, String.Join("|", detailOperations));
            }
            ManejoSQL.EjecutaQueryReturnRes("TRUNCATE TABLE ToolLog", connectionString); // Empties ToolLog so rows of a killed run do not build up
        }

    }
}
