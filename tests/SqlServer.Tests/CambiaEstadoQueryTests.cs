/*
 * Runs CambiaEstado's queries on a fresh TdsServer for each test. The constructor creates
 * GeneralesSQL with a company list, and ctDemo with polizas, cheques and CFDI associations. It
 * then opens one connection to ctDemo, which FirstString and the reader loop share; Dispose closes
 * it and stops the server. The tests cover the company lookup, the date-range search and the list
 * of GUIDs without an association.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SqlServer;
using Xunit;

// The T-SQL that CambiaEstado (part 004) sends, through SqlConnection as ManejoSQL runs it, against a
// company database seeded in the SQL Server stand-in.
public class CambiaEstadoQueryTests : IDisposable
{
    /// <summary>
    /// Port 0 is passed in, and ConnectionString reads the real port from server.Port; the data
    /// goes into a new temporary folder.
    /// </summary>
    readonly TdsServer server = new TdsServer(0, "sa", "secret", "14.0.1000.169", Path.Combine(Path.GetTempPath(), "sqlserver-" + Guid.NewGuid().ToString("N")));
    readonly SqlConnection conn;

    public CambiaEstadoQueryTests()
    {
        // Parametros in ctDemo points to company 7, and the extra row with Id 1 makes the join
        // depend on Id.
        Execute("GeneralesSQL", "create table ListaEmpresas (Id int, Nombre nvarchar(100)) insert into ListaEmpresas values (1, 'Otra'), (7, 'Empresa Demo')");
        // The three polizas sit on the edges of the range: p-in at exactly midnight of 2014-12-31,
        // p-after one second into 2015, and p-before one second before December. c-in has two
        // associations, but only U4 has Reconstruir = 1.
        Execute("ctDemo",
            "create table Parametros (RFC nvarchar(13), IdEmpresa int) insert into Parametros values ('AAA010101AAA', 7) " +
            "create table TiposPolizas (Codigo int, Nombre nvarchar(50)) insert into TiposPolizas values (3, 'Diario') " +
            "create table Polizas (Guid nvarchar(36), TipoPol int, Ejercicio int, Periodo int, Folio int, Fecha datetime) " +
            "insert into Polizas values ('p-in', 3, 2014, 12, 7, '2014-12-31 00:00:00.000'), ('p-after', 3, 2015, 1, 8, '2015-01-01 00:00:01'), ('p-before', 3, 2014, 11, 9, '2014-11-30 23:59:59') " +
            "create table CuentasCheques (Id int, Codigo nvarchar(20)) insert into CuentasCheques values (1, '0102') " +
            "create table Cheques (Guid nvarchar(36), IdCuentaCheques int, Ejercicio int, Periodo int, Folio int, TipoDocumento nvarchar(10), Fecha datetime) " +
            "insert into Cheques values ('c-in', 1, 2014, 12, 15, 'CH', '2014-12-01 10:00:00') " +
            "create table AsocCFDIs (GuidRef nvarchar(36), UUID nvarchar(36), Reconstruir int) " +
            "insert into AsocCFDIs values ('p-in', 'U1', 1), ('p-after', 'U2', 1), ('p-before', 'U3', 1), ('c-in', 'U4', 1), ('c-in', 'U5', 0)");
        conn = new SqlConnection(ConnectionString("ctDemo"));
        conn.Open();
    }

    public void Dispose() { conn.Close(); server.Stop(); }

    string ConnectionString(string database)
    {
        return "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=" + database + ";Persist Security Info=False;User ID=sa;Password=secret;";
    }

    void Execute(string database, string sql)
    {
        using (var c = new SqlConnection(ConnectionString(database)))
        {
            c.Open();
            new SqlCommand(sql, c).ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads the first column of the first row as a string over the shared connection, so the query
    /// has to return at least one row.
    /// </summary>
    string FirstString(string query)
    {
        using (SqlDataReader reader = new SqlCommand(query, conn).ExecuteReader())
        {
            reader.Read();
            return reader.GetString(0);
        }
    }

    [Fact]
    public void LeeDatosEmpresaReadsTheRfcAndTheNameFromGeneralesSQL()
    {
        Assert.Equal("AAA010101AAA", FirstString("select RFC from parametros"));
        // The three-part name GeneralesSQL..ListaEmpresas joins across databases from ctDemo.
        Assert.Equal("Empresa Demo", FirstString("select G.Nombre from Parametros P inner join GeneralesSQL..ListaEmpresas G on P.IdEmpresa = G.Id"));
        Assert.Throws<SqlException>(() => FirstString("select RFC from NoSuchTable"));
    }

    [Fact]
    public void BuscaDoctosSistemaTakesTheDateRangeWithBothEnds()
    {
        // Between includes both ends, and '20141231' means midnight, so p-in at 00:00:00.000 is
        // included while p-after and p-before are not.
        string range = "between '20141201' and '20141231'";
        string query = "SET DATEFORMAT YMD select AC.GuidRef, AC.UUID, '1' as Sistema, 'Poliza de ' + TP.Nombre as TipoPol, '' as TipoCheq, P.Ejercicio, P.Periodo, " +
            "CONVERT(NVARCHAR(40),P.Folio) AS Folio, '' as cuenta, '' as Tipo from Polizas P inner join TiposPolizas TP WITH(NOLOCK) on P.TipoPol = TP.Codigo " +
            "inner join AsocCFDIs AC WITH(NOLOCK) on P.Guid = AC.GuidRef where AC.Reconstruir = 1 and P.Fecha " + range +
            "union all select AC.GuidRef, AC.UUID, '2' as Sistema, '' as TipoPol, 'Cheque' as TipoCheq, CH.Ejercicio, CH.Periodo, CH.Folio, CCH.Codigo as cuenta, " +
            "CH.TipoDocumento as Tipo from Cheques CH inner join CuentasCheques CCH WITH(NOLOCK) on CH.IdCuentaCheques = CCH.Id " +
            "inner join AsocCFDIs AC WITH(NOLOCK) on CH.Guid = AC.GuidRef where AC.Reconstruir = 1 and CH.Fecha " + range;
        var table = new DataTable();
        // Fill opens and closes this separate connection itself.
        new SqlDataAdapter(new SqlCommand(query, new SqlConnection(ConnectionString("ctDemo")))).Fill(table);

        // Of the five associations, only U1 and U4 pass both the date filter and the Reconstruir
        // filter, and empty columns show as nothing between the bars.
        Assert.Equal(new[] { "p-in|U1|1|Poliza de Diario||2014|12|7||", "c-in|U4|2||Cheque|2014|12|15|0102|CH" },
            table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
        Assert.Equal(typeof(string), table.Columns["Folio"].DataType);
    }

    [Fact]
    public void EliminaRelacionListsTheGuidsWithoutAssociation()
    {
        string query = "DECLARE @ResADD TABLE(GUIDDoto nvarchar(36)) ";
        // The trailing comma makes Split yield a fifth, empty GUID, so the rows are p-in, x-1,
        // P-IN, x-1 and the empty string.
        foreach (string guid in "p-in,x-1,P-IN,x-1,".Split(','))
            query += " INSERT INTO @ResADD VALUES ('" + guid + "') ";
        // DISTINCT drops the second x-1, and the case-sensitive collation keeps P-IN because it
        // does not equal p-in.
        query += "select DISTINCT * from  @ResADD where GUIDDoto COLLATE Modern_Spanish_CS_AS not in (select distinct GuidRef from AsocCFDIs)";
        // A second run on the same connection checks that the table variable, which lives for one
        // batch only, can be declared again.
        for (int run = 0; run < 2; run++)
        {
            var found = new List<string>();
            using (SqlDataReader reader = new SqlCommand(query, conn).ExecuteReader())
                while (reader.Read()) found.Add(reader.GetString(0));
            // An ordinal sort puts the empty string first and P-IN before x-1, because upper-case
            // letters sort before lower-case ones.
            found.Sort(StringComparer.Ordinal);
            Assert.Equal(new[] { "", "P-IN", "x-1" }, found);
        }
    }
}
