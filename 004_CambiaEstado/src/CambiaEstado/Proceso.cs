/*
 * Carries out one run of the program. It opens a session and the database connection, reads the
 * company's RFC and name, then, depending on system and option, deletes references from the ADD,
 * adds missing ones, or fixes records with an empty status. Steps share state through Globales:
 * later steps mostly run only while gError is empty, gAvance counts the progress shown on
 * frmPrincipal, and provider chooses between the Lucene path, which works from the shared
 * ManejoSQL reader, and the SQL path, which works from dtContaAsocs. Steps write headers and
 * totals to the log at gRutaBitacora, and the run ends by showing frmSeleccionBit.
 */
using System;
using System.Windows.Forms;
using System.Data;

namespace CambiaEstado
{
	class Proceso
    {
        /// <summary>
        /// Filled by BuscaDoctosSistema when the provider is not Lucene and handed to
        /// AddReferencesSQL; after a failed query it is null, because EjecutaQueryReturnRes returns
        /// null then.
        /// </summary>
        private static DataTable dtContaAsocs = new DataTable();

		public static void fProcesa()
		{
			// A failed session sets gError here, so the database is not opened and nothing is
			// processed; the summary shows the error.
			if (!InterfazADD.CreaSesion())
            {
                Globales.gError = "Error en inicio de sesión en SACI";
            }

            //--------------------
            // 2. ABRE CONEXION A LA BD
            //--------------------
			
            //Proc : Abre la conexión con la BD
			Globales.frmPrincipal.fCambiaNomProc("Estableciendo conexión con la Base de datos.");
			// One progress step for opening the database, counted even when the session failed.
			Globales.gAvance ++;
			Globales.frmPrincipal.fAvanzaBarra(Globales.gAvance);
            if (Globales.gError == "")
            {
                Globales.gError = ManejoSQL.AbreConexion();
                // AbreConexion has already logged the detailed error, so only a fixed message is
                // kept for the summary.
                if (Globales.gError != "") Globales.gError = "Error en apertura de BD";
            }
            if (Globales.gError == "")
            {
                //--------------------
                // 3. CONSULTA CONEXIÓN BD
                //--------------------

                LeeDatosEmpresa();

                // Both known systems take the same path and differ only in the label written to
                // the log; any other value stops the run with an error.
                switch (Globales.gIdSistema)
                {
                    case Globales.kSisContabilidad:
                        AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "BriteVex Contabilidad");
                        fProcesaContabilidad();
                        break;
                    case Globales.kSisBancos:
                        AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "BriteVex Bancos");
                        fProcesaContabilidad();
                        break;
                    default:
                        Globales.gError = "Sistema incorrecto";
                        break;
                }
                
            }
            // Reached on every path, so the selection form opens after both success and failure,
            // with gError holding the outcome.
            Application.Run(new frmSeleccionBit());
		}//fin fProcesa()

        private static void fProcesaContabilidad()
        {
            InterfazADD IntADD = new InterfazADD();

            // Progress restarts at zero for the chosen processing path, discarding the step
            // counted while opening the database.
            Globales.gAvance = 0;

            // A value of 2 runs only the status fix and skips gOpcion entirely; 1 runs the option
            // first and the fix after it; any other value runs just the option.
            if (Globales.processValidStatus == "2")
            {
                Globales.frmPrincipal.fEstableceTamano(2);
                agregaValidezStatus(IntADD);
                return;
            }

            switch (Globales.gOpcion)
            {
                case "1":
                    Globales.frmPrincipal.fEstableceTamano(2);
                    AgregaRelacion(IntADD);
                    break;
                case "2":
                    Globales.frmPrincipal.fEstableceTamano(2);
                    EliminaRelacion(IntADD);
                    break;
                case "3":
                    // Each step method advances the bar twice on success, so deleting and then
                    // adding passes 4 where a single step passes 2.
                    Globales.frmPrincipal.fEstableceTamano(4);
                    EliminaRelacion(IntADD);
                    AgregaRelacion(IntADD);
                    break;
                default:
                    Globales.gError = "Opcion Incorrecta";
                    break;
            }

            // The status fix still runs after an option; if the option left gError set,
            // agregaValidezStatus only writes its header lines.
            if (Globales.processValidStatus == "1")
            {
                Globales.frmPrincipal.fEstableceTamano(6);
                agregaValidezStatus(IntADD);
            }
            
        }

        /// <summary>
        /// Reads through the shared connection, so AbreConexion must have succeeded. Each query's
        /// first row and first column are taken, and the second EjecutaQuery closes the first
        /// reader before it runs.
        /// </summary>
        private static void LeeDatosEmpresa()
        {
            Globales.gError = ManejoSQL.EjecutaQuery("select RFC from parametros");
            ManejoSQL.vSQLDataReader.Read();
            Globales.gRFCEmpresa = ManejoSQL.vSQLDataReader.GetString(0);

            // The company name comes from the ListaEmpresas table of the GeneralesSQL database,
            // matched on the IdEmpresa stored in Parametros.
            Globales.gError = ManejoSQL.EjecutaQuery("select G.Nombre from Parametros P inner join GeneralesSQL..ListaEmpresas G on P.IdEmpresa = G.Id");
            ManejoSQL.vSQLDataReader.Read();
            Globales.gNombreEmpresa = ManejoSQL.vSQLDataReader.GetString(0);
        }

        /// <summary>
        /// Writes a run header to the log, then removes ADD references. The Lucene path first
        /// searches with BuscaRefsADD and then deletes, each call returning its error text, while
        /// other providers call EliminaRelacionSQL directly.
        /// </summary>
        private static void EliminaRelacion(InterfazADD IntADD)
        {
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n");
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n");
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nEmpresa: " + Globales.gNombreEmpresa);
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nRFC: " + Globales.gRFCEmpresa);
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nRango de fechas: " + Globales.gFechaIni + " al " + Globales.gFechaFin);
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nElimina referencias del ADD inexistentes en el sistema\r\n");
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nFecha y hora de ejecución: " + DateTime.Now.ToString() + "\r\n");

            Globales.frmPrincipal.fCambiaNomProc("Busca Documentos en el ADD");
            // For providers other than Lucene nothing runs here, and gError keeps its current
            // value.
            if (Globales.provider.Trim().ToUpper() == "LUCENE") Globales.gError = IntADD.BuscaRefsADD();
            if (Globales.gError == "")
            {
                Globales.gAvance ++;
				Globales.frmPrincipal.fAvanzaBarra(Globales.gAvance);
                Globales.frmPrincipal.fCambiaNomProc("Elimina Relacion en el ADD");
                if (Globales.provider.Trim().ToUpper() == "LUCENE") Globales.gError = IntADD.EliminaRelacion();
                else
                {
                    IntADD.EliminaRelacionSQL();
                    // With the SQL provider, EliminaRelacionSQL reports through gError instead of a
                    // return value. On error it returns before the totals are logged.
                    if (Globales.gError != "") return;
                }
                Globales.gAvance ++;
				Globales.frmPrincipal.fAvanzaBarra(Globales.gAvance);
                // On success gError is empty, so this writes a blank line before the total.
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n" + Globales.gError);
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nTotal de referencias eliminadas: " + Globales.gTotalBorrados.ToString());
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nFin de ejecución: " + DateTime.Now.ToString() + "\r\n");
            }            
        }

        /// <summary>
        /// Writes a run header, gathers candidate documents with BuscaDoctosSistema and passes them
        /// to the ADD. Lucene's AddReferences works from the shared reader left by that query, and
        /// the SQL path works from dtContaAsocs.
        /// </summary>
        private static void AgregaRelacion(InterfazADD IntADD)
        {
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n");
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n");
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nEmpresa: " + Globales.gNombreEmpresa);
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nRFC: " + Globales.gRFCEmpresa);
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nRango de fechas: " + Globales.gFechaIni + " al " + Globales.gFechaFin);
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nAgrega referencias al ADD inexistentes en el mismo y que si estan en el sistema\r\n");
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nFecha y hora de ejecución: " + DateTime.Now.ToString() + "\r\n");
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nProveedor: " + Globales.provider + "\r\n");
            Globales.frmPrincipal.fCambiaNomProc("Busca Documentos en el Sistema");
            BuscaDoctosSistema();
            if (Globales.gError == "")
            {
                Globales.gAvance ++;
				Globales.frmPrincipal.fAvanzaBarra(Globales.gAvance);
                Globales.frmPrincipal.fCambiaNomAvance("");
                Globales.frmPrincipal.fCambiaNomProc("Agrega las referencias en el ADD");
                if (Globales.provider.Trim().ToUpper() == "LUCENE") IntADD.AddReferences();
                else
                {
                    IntADD.AddReferencesSQL(dtContaAsocs);
                    // The SQL path returns without logging totals when AddReferencesSQL leaves
                    // gError set; the Lucene path has no such check.
                    if (Globales.gError != "") return;
                }
                Globales.gAvance ++;
				Globales.frmPrincipal.fAvanzaBarra(Globales.gAvance);
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n" + Globales.gError);
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nTotal de referencias insertadas: " + Globales.gTotalInsertados.ToString());
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nFin de ejecución: " + DateTime.Now.ToString() + "\r\n");
            }            
        }

        /// <summary>
        /// Fixes records whose status is empty, for the SQL provider only; with any other provider
        /// it logs that the process is SQL-only and returns after one progress step.
        /// </summary>
        private static void agregaValidezStatus(InterfazADD IntADD)
        {
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n");
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n");
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nEmpresa: " + Globales.gNombreEmpresa);
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nRFC: " + Globales.gRFCEmpresa);
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nCorrección del Estatus y Validez a los comprobantes cuyo valor del Estatus es vacío\r\n");
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nFecha y hora de ejecución: " + DateTime.Now.ToString() + "\r\n");
            AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "         Guid de Documento           -             UUID de Documento\r\n");
            // The headers above are written even when an earlier step failed; the fix itself runs
            // only when gError is empty.
            if (Globales.gError == "")
            {
                Globales.gAvance++;
                Globales.frmPrincipal.fAvanzaBarra(Globales.gAvance);
                Globales.frmPrincipal.fCambiaNomAvance("");
                Globales.frmPrincipal.fCambiaNomProc("Arregla registros cuyo valor del Estatus es vacío");
                // This test is for exactly "SQL", while the other methods test for "LUCENE", so a
                // provider that is neither takes the SQL path there but is refused here.
                if (Globales.provider.Trim().ToUpper() == "SQL") IntADD.fixValidezEstatusRegistros();
                else
                {
                    AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nEste proceso es exclusivo para índices en SQL" + Globales.gError);
                    return;
                }
                Globales.gAvance++;
                Globales.frmPrincipal.fAvanzaBarra(Globales.gAvance);
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\n" + Globales.gError);
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nTotal de comprobantes corregidos: " + Globales.gTotalValidationFixed.ToString());
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nFin de ejecución: " + DateTime.Now.ToString() + "\r\n");
            }
        }

        /// <summary>
        /// Builds one UNION ALL query over five sources: Polizas, marked Sistema 1, and Cheques,
        /// Depositos, Egresos and Ingresos, marked Sistema 2. Each source is joined to AsocCFDIs
        /// and limited to rows with Reconstruir = 1 and a Fecha within the chosen range. Every
        /// branch must list the same ten columns in the same order for the union to work.
        /// </summary>
        private static void BuscaDoctosSistema()
        {
            string Query = string.Empty;
            // Clearing gError here lets this search run even after a failed deletion in option 3.
            Globales.gError = "";

            //--------------------
            // 3. CONSULTA A LA BD
            //--------------------
            Globales.frmPrincipal.fCambiaNomAvance("Ejecutando consulta");

			// DateTime.Parse uses the current culture, and an unparsable date throws
			// FormatException, which nothing in this method catches.
			DateTime FechaIni = DateTime.Parse(Globales.gFechaIni);
			DateTime FechaFin = DateTime.Parse(Globales.gFechaFin);
            
			// SET DATEFORMAT YMD, together with the eight-digit yyyyMMdd literals below, makes SQL
			// Server read the dates the same way whatever the session language.
			Query += "SET DATEFORMAT YMD ";
            Query += "select ";
            Query += "AC.GuidRef, ";
            Query += "AC.UUID, ";
            // Sistema is 1 for Polizas rows and 2 for the other four sources; TipoPol and TipoCheq
            // hold text only for their own kind.
            Query += "'1' as Sistema, ";
            Query += "'Poliza de ' + TP.Nombre as TipoPol, ";
            Query += "'' as TipoCheq, ";
            Query += "P.Ejercicio, ";
            Query += "P.Periodo, ";
            Query += "CONVERT(NVARCHAR(40),P.Folio) AS Folio, ";
            Query += "'' as cuenta, ";
            Query += "'' as Tipo ";
            Query += "from ";
            Query += "Polizas P ";
            Query += "inner join TiposPolizas TP WITH(NOLOCK) on P.TipoPol = TP.Codigo ";
            Query += "inner join AsocCFDIs AC WITH(NOLOCK) on P.Guid = AC.GuidRef ";
			Query += "where " 
                  + "AC.Reconstruir = 1 and "
                  + "P.Fecha between '" + FechaIni.ToString("yyyyMMdd") + "' and '" + FechaFin.ToString("yyyyMMdd") + "'";
            Query += "union all ";
            Query += "select ";
            Query += "AC.GuidRef, ";
            Query += "AC.UUID, ";
            Query += "'2' as Sistema, ";
            Query += "'' as TipoPol, ";
            Query += "'Cheque' as TipoCheq, ";
            Query += "CH.Ejercicio, ";
            Query += "CH.Periodo, ";
            Query += "CH.Folio, ";
            Query += "CCH.Codigo as cuenta, ";
            Query += "CH.TipoDocumento as Tipo ";
            Query += "from ";
			Query += "Cheques CH ";
            Query += "inner join CuentasCheques CCH WITH(NOLOCK) on CH.IdCuentaCheques = CCH.Id ";
            Query += "inner join AsocCFDIs AC WITH(NOLOCK) on CH.Guid = AC.GuidRef ";
			Query += "where " 
                  + "AC.Reconstruir = 1 and "
                  + "CH.Fecha between '" + FechaIni.ToString("yyyyMMdd") + "' and '" + FechaFin.ToString("yyyyMMdd") + "'";
            Query += "union all ";
            Query += "select ";
            Query += "AC.GuidRef, ";
            Query += "AC.UUID, ";
            Query += "'2' as Sistema, ";
            Query += "'' as TipoPol, ";
            Query += "'Cheque' as TipoCheq, ";
            Query += "CH.Ejercicio, ";
            Query += "CH.Periodo, ";
            Query += "CH.Folio, ";
            Query += "CCH.Codigo as cuenta, ";
            Query += "CH.TipoDocumento as Tipo ";
            Query += "from ";
			Query += "Depositos CH ";
            Query += "inner join CuentasCheques CCH WITH(NOLOCK) on CH.IdCuentaCheques = CCH.Id ";
            Query += "inner join AsocCFDIs AC WITH(NOLOCK) on CH.Guid = AC.GuidRef ";
			Query += "where " 
                  + "AC.Reconstruir = 1 and "
                  + "CH.Fecha between '" + FechaIni.ToString("yyyyMMdd") + "' and '" + FechaFin.ToString("yyyyMMdd") + "'";
            Query += "union all ";
            Query += "select ";
            Query += "AC.GuidRef, ";
            Query += "AC.UUID, ";
            Query += "'2' as Sistema, ";
            Query += "'' as TipoPol, ";
            Query += "'Cheque' as TipoCheq, ";
            Query += "CH.Ejercicio, ";
            Query += "CH.Periodo, ";
            Query += "CH.Folio, ";
            Query += "CCH.Codigo as cuenta, ";
            Query += "CH.TipoDocumento as Tipo ";
            Query += "from ";
			Query += "Egresos CH ";
            Query += "inner join CuentasCheques CCH WITH(NOLOCK) on CH.IdCuentaCheques = CCH.Id ";
            Query += "inner join AsocCFDIs AC WITH(NOLOCK) on CH.Guid = AC.GuidRef ";
			Query += "where " 
                  + "AC.Reconstruir = 1 and "
                  + "CH.Fecha between '" + FechaIni.ToString("yyyyMMdd") + "' and '" + FechaFin.ToString("yyyyMMdd") + "'";
            Query += "union all ";
            Query += "select ";
            Query += "AC.GuidRef, ";
            Query += "AC.UUID, ";
            Query += "'2' as Sistema, ";
            Query += "'' as TipoPol, ";
            Query += "'Cheque' as TipoCheq, ";
            Query += "CH.Ejercicio as Ejercicio, ";
            Query += "CH.Periodo, ";
            Query += "CH.Folio, ";
            Query += "CCH.Codigo as cuenta, ";
            Query += "CH.TipoDocumento as Tipo ";
            Query += "from ";
			Query += "Ingresos CH ";
            Query += "inner join CuentasCheques CCH WITH(NOLOCK) on CH.IdCuentaCheques = CCH.Id ";
            Query += "inner join AsocCFDIs AC WITH(NOLOCK) on CH.Guid = AC.GuidRef ";
			Query += "where " 
                  + "AC.Reconstruir = 1 and "
                  + "CH.Fecha between '" + FechaIni.ToString("yyyyMMdd") + "' and '" + FechaFin.ToString("yyyyMMdd") + "'";

            // With Lucene, the rows stay in the shared reader for AddReferences. Otherwise they go
            // into dtContaAsocs, and a failure there is reported by EjecutaQueryReturnRes through
            // gError and a null table.
            if (Globales.provider.Trim().ToUpper() == "LUCENE") Globales.gError = ManejoSQL.EjecutaQuery(Query);
            else dtContaAsocs = ManejoSQL.EjecutaQueryReturnRes(Query, ManejoSQL.vConnectionString);

            // On the SQL path this is the fixed message set by EjecutaQueryReturnRes; on either
            // path the detail is logged and then replaced by a generic text.
            if (Globales.gError != "")
            {
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nError en la consulta SQL: "+ Globales.gError);
                Globales.gError = "Error de consulta a la BD del sistema";
            }

            // gAvance is not incremented here, so this redraws the bar at its current value.
            Globales.frmPrincipal.fAvanzaBarra(Globales.gAvance);
            Globales.frmPrincipal.fCambiaNomAvance("Consulta ejecutada");

        }//fin BuscaDoctosSistema()

        /// <summary>
        /// Opens the log at gRutaBitacora with EXCEL.EXE for 1 or notepad.EXE for 2, then ends the
        /// application; any other aTipo leaves FileName unset.
        /// </summary>
        public static void AbreBitacora(int aTipo)
        {
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            switch (aTipo)
            {
                case 1:
                    startInfo.FileName = "EXCEL.EXE";
                    break;
                case 2:
                    startInfo.FileName = "notepad.EXE";
                    break;
            }
            startInfo.Arguments = Globales.gRutaBitacora;
            System.Diagnostics.Process.Start(startInfo);
            // The started program runs as its own process, so exiting here does not close it.
            Application.Exit();
        }

	}//END CLASS Proceso
}
