/*
 * Runs SQL Server work for the program through static members, in two styles. A shared connection
 * opened by AbreConexion backs EjecutaQuery, which leaves its rows in the public vSQLDataReader.
 * AbreConexion must therefore run first, and each result must be read before the next query
 * replaces it. EjecutaQueryReturnRes, fillTableInDB and ejecutaStoredProcedure instead open and
 * dispose their own connection from the string they are given. Failures are reported, not thrown:
 * as a returned message (empty string on success), as a null or empty table, or as Globales.gError
 * plus a log entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace CambiaEstado
{
	public class ManejoSQL
	{ 
		/// <summary>
		/// Shared by AbreConexion, CierraConexion and EjecutaQuery; CierraConexion closes it but
		/// leaves the reference in place.
		/// </summary>
		private static SqlConnection vSQLConnection;
		
		private static SqlCommand vSQLCommand;

		/// <summary>
		/// Holds the result of the latest EjecutaQuery; callers call Read and GetString on it
		/// directly, and it stays tied to vSQLConnection.
		/// </summary>
		public static SqlDataReader vSQLDataReader;

        /// <summary>
        /// Must be set before AbreConexion; callers also pass it to EjecutaQueryReturnRes.
        /// </summary>
        public static string vConnectionString { get; set; }

        public static string AbreConexion()
		{
			try 
			{
				if (vSQLConnection != null)
				{
					vSQLConnection.Close();
					vSQLConnection = null;
				}
                vSQLConnection = new SqlConnection(vConnectionString);
				vSQLConnection.Open();
				return "";
			} 
			catch (Exception ex)
            {
                // Only the short message is logged, while the caller gets the full exception text,
                // stack trace included.
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, "\r\nError en conexión a BD : " + ex.Message);
                return ex.ToString();
			}
		}
		

		public static string CierraConexion()
		{
			try 
			{
				if (vSQLConnection != null)
				{
					vSQLConnection.Close();
					return "";
				}
				else
				{
                    return "No existe ninguna conexión establecida.";
				}
			} 
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}

		public static string EjecutaQuery(string Query)
		{
			try 
			{
				// With a null connection the command is still created; ExecuteReader then throws,
				// and the exception text is returned.
				vSQLCommand = new SqlCommand(Query, vSQLConnection);
				// Without MARS a connection allows one open reader, so the previous reader is
				// closed before the new one runs; any rows it had not yet read are lost.
				if ((vSQLDataReader != null) && (!vSQLDataReader.IsClosed)) vSQLDataReader.Close();
                vSQLCommand.CommandTimeout = Globales.gSQLTimeout;
				vSQLDataReader = vSQLCommand.ExecuteReader();
				return "";
			} 
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}

        public static DataTable EjecutaQueryReturnRes(string Query, string connectionString)
		{
            try
            {
                DataTable dtRes = new DataTable();
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(Query, conn))
                    {
                        cmd.CommandTimeout = Globales.gSQLTimeout;
                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(dtRes);
                        }
                    }
                }
                return dtRes;
            }
            catch (Exception ex)
            {
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, ex.Message);
                Globales.gError = "Ocurrio un error al ejecutar el query en la base de datos";
                return null;
            }
		}

        public static void fillTableInDB(string tableName, string connectionString, DataTable tableWithValues, int columnCount)
        {
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // The table is emptied before the copy starts, so its earlier rows are gone
                    // even if the copy fails.
                    var command = new SqlCommand("TRUNCATE TABLE " + tableName, conn);
                    command.ExecuteNonQuery();

                    using (var sqlBlkCopy = new SqlBulkCopy(conn))
                    {
                        // Columns are mapped by position 0..columnCount-1. The DataTable's
                        // column order must therefore match the destination table's, and
                        // columnCount must not exceed either column count.
                        for (var i = 0; i < columnCount; i++)
                        {
                            sqlBlkCopy.ColumnMappings.Add(i, i);
                        }

                        sqlBlkCopy.DestinationTableName = tableName;
                        // Rows go to the server in groups of 10000, so a table of 25000 rows is
                        // sent as three batches.
                        sqlBlkCopy.BatchSize = 10000;
                        try
                        {
                            sqlBlkCopy.WriteToServer(tableWithValues);
                        }
                        catch (Exception exc)
                        {
                            // A copy error only sets gError to the raw message; unlike the outer
                            // catch, it writes nothing to the log.
                            Globales.gError = exc.Message;
                        }
                        finally
                        {
                            conn.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, ex.Message);
                Globales.gError = "Ocurrio un error al intentar insertar los datos en la tabla " + tableName + " de base de datos, ver la bitacora para mas información";
            }
        }

        public static DataTable ejecutaStoredProcedure(string storedProcName, List<IDataParameter> parameters, string connStr)
        {
            // Created before the try, so the method returns an empty table rather than null when
            // anything fails.
            DataTable resultTable = new DataTable();

            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = storedProcName;
                        cmd.Parameters.AddRange(parameters.ToArray());
                        cmd.CommandTimeout = Globales.gSQLTimeout;

                        try
                        {
                            using (var da = new SqlDataAdapter(cmd))
                            {
                                da.Fill(resultTable);
                            }
                        }
                        finally
                        {
                            // Detaches the caller's parameter objects so the same list can be
                            // added to another command, since a SqlParameter cannot sit in two
                            // collections at once.
                            cmd.Parameters.Clear();
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                AdministracionArchivos.EscribirBitácora(Globales.gRutaBitacora, ex.Message);
                Globales.gError = "Ocurrio un error al intentar ejecutar el Stored Procedure: " + storedProcName + " en la base de datos, ver la bitacora para mas información";
            }

            return resultTable;
        }

	}//END Class ManejoSQL
}
