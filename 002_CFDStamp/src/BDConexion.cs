/*
 * Wraps one SQL Server Compact connection to a database file. The constructor creates the file and
 * runs the given create statement when the file is missing; otherwise it only opens the file.
 * Every query method first calls checkConnection to reopen a closed or broken connection, then
 * runs its SQL text on the shared conn field. QueryNon ignores errors carrying the duplicado
 * native code, and QueryDT fills a DataTable. QueryList maps reader columns by position onto
 * TblQueue fields, using a parallel list of column names. After CierreConexion closes the
 * connection, the next query reopens it through checkConnection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;

namespace CFDStamp
{
    internal class BDConexion
    {

        /// <summary>
        /// The one connection used by every method; it is opened in the constructor and left open
        /// between calls.
        /// </summary>
        private SqlCeConnection conn;
        public BDConexion(string BD, string QueryCreate)
        {
            // BD is a file path, and the whole connection string is just its Data Source.
            string SqlCeBD = @"Data Source=" + BD; 
            
            try
            {
                // The create statement runs only for a new file, so an existing database keeps its
                // old schema even if QueryCreate has changed.
                if (!System.IO.File.Exists(BD))
                {
                     
                    // CreateDatabase writes an empty database file, and the engine is disposed
                    // before a connection is opened on it.
                    SqlCeEngine en = new SqlCeEngine(SqlCeBD);
                    en.CreateDatabase();
                    en.Dispose();

                    conn = new SqlCeConnection(SqlCeBD);
                    conn.Open();
                    using (SqlCeCommand cmd = new SqlCeCommand(QueryCreate, conn))
                    {
                        cmd.ExecuteNonQuery();                        
                    }
                }
                else
                {
                    conn = new SqlCeConnection(SqlCeBD);
                    conn.Open();
                }
              

            }
            catch (Exception eBaseDatos)
            {
                throw(eBaseDatos);
            }
        }

        /// <summary>
        /// Returns every row of the query as a DataTable; the adapter reuses the already open
        /// shared connection.
        /// </summary>
        public DataTable QueryDT(string Query)
        {
            DataTable dt = new DataTable();
            try
            {
                checkConnection();
                SqlCeCommand cmd = new SqlCeCommand(Query, conn);
                SqlCeDataAdapter dadp = new SqlCeDataAdapter(cmd);
                dadp.Fill(dt);
            }
            catch (Exception dte)
            {
                throw(dte);
            }
            return dt;
        }

        /// <summary>
        /// The caller owns the returned reader and must dispose it; QueryList does this with its
        /// using declaration.
        /// </summary>
        private SqlCeDataReader QueryDR(string Query)  
        {            
            try
            {
                checkConnection();
                SqlCeCommand cmd = new SqlCeCommand(Query, conn);
                return cmd.ExecuteReader();
            }
            catch (Exception ede)
            {
                throw (ede);
            }
        }

        /// <summary>
        /// Native error code that QueryNon treats as non-fatal instead of rethrowing.
        /// </summary>
        private const int duplicado = 25016;

        /// <summary>
        /// Runs a statement that returns no rows. An error with the duplicado code is swallowed, so
        /// the statement leaves the table unchanged and the caller sees no error.
        /// </summary>
        public void QueryNon(string Query)
        {          
            try {
              
                checkConnection();
                SqlCeCommand cmd = new SqlCeCommand(Query, conn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception eNon) { 
                // Exact type equality, so a subclass of SqlCeException goes to the rethrow branch
                // without its code being checked.
                if(eNon.GetType()== typeof(System.Data.SqlServerCe.SqlCeException))
                {
                    if((eNon as System.Data.SqlServerCe.SqlCeException).NativeError != BDConexion.duplicado)
                        throw (eNon);
                }
                else
                {
                    throw (eNon);
                }
            }
        }

        /// <summary>
        /// checkConnection runs first, so an already closed connection is opened and then closed
        /// again, and a broken one is reset before closing.
        /// </summary>
        public void CierreConexion()
        {
            try
            {
                checkConnection();
                conn.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Only Closed and Broken are handled, and any other state is left alone. A Broken
        /// connection must be closed before Open can succeed.
        /// </summary>
        private void checkConnection()
        {
            switch (conn.State)
            {
                case ConnectionState.Closed:
                    conn.Open();
                    break;
                case ConnectionState.Broken:
                    conn.Close();
                    conn.Open();
                    break;
            }
        }

        /// <summary>
        /// Muestra must list column names in the same order as the select list, because reader
        /// position i is matched to Muestra[i]. Only a TblQueue prototype is mapped, and any other
        /// TblBase subtype returns an empty list even though the query still runs.
        /// </summary>
        public List<TblBase> QueryList(string Query, TblBase t, List<string> Muestra)
        {            
            // The reader is disposed when the method returns, so it does not stay open on the
            // shared connection.
            using SqlCeDataReader datos = QueryDR(Query);
            List<TblBase> resultado = new List<TblBase>();

            // Mientras que el resultado sea del tipo de la clase contemplada se addiciona los datos a la lista de resultados
            if (t.GetType() == typeof(TblQueue))
            {
                // Each row becomes a new TblQueue, and fields not named in Muestra keep a null
                // Valor.
                while (datos.Read())
                {
                    TblQueue fila = new TblQueue();

                    for (int i = 0; i < Muestra.Count(); i++)
                    {
                      
                        switch (Muestra[i])
                        {                                                        
                            // A SQL NULL comes back as DBNull rather than null, and its ToString
                            // gives an empty string, so NULL columns become "". Assigning to Valor
                            // also cuts nvarchar text to the column size.
                            case "IdDocAPP": fila.IdDocAPP.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "IdDocPSRDD": fila.IdDocPSRDD.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "Estado": fila.Estado.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "APPComentario": fila.APPComentario.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "LlaveAPP": fila.LlaveAPP.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "FechaPeticion": fila.FechaPeticion.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "BandProceso": fila.BandProceso.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "HashDocto": fila.HashDocto.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "TipoDoctoPSRDD": fila.TipoDoctoPSRDD.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "RFC": fila.RFC.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "CodError": fila.CodError.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "DescError": fila.DescError.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "TipoDoctoADD": fila.TipoDoctoADD.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "TipoAplication": fila.TipoAplication.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "VerCodigo": fila.VerCodigo.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "NumSerie": fila.NumSerie.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "NoOperacion": fila.NoOperacion.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "TipoError": fila.TipoError.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "ActCodigo": fila.ActCodigo.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "SitCodigo": fila.SitCodigo.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "FileName": fila.FileName.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "StatusAck": fila.StatusAck.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "IdEmpresa": fila.IdEmpresa.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;
                            case "Prioridad": fila.Prioridad.Valor = (datos.GetValue(i) ?? string.Empty).ToString(); break;

                            // Names that are not TblQueue columns are ignored. The Prioridad column appended by
                            // QueryConsulta lies past Muestra.Count and is never read.
                            default: break;
                        }
                    }
                    resultado.Add(fila);
                }
            }

            return resultado; 
        }
    }
}
