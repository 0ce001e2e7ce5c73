/*
 * Runs the CambiaEstado job through the Stand fixture with an option number and a log name. It
 * then checks the references stored for example documents, the log text, and the window texts
 * printed in the output. Options 1, 2 and 3 add references, remove them, or remove and then add.
 * The SQL cases expect the job to stop with an error window before touching references.
 */
using Xunit;

namespace CambiaEstado.Tests
{
    /// <summary>The jobs on the example's databases and store (batches of 2).</summary>
    public class ReferenceJobTests : IClassFixture<Stand>
    {
        const string Poliza1 = "a0000000-0000-0000-0000-000000000001", Poliza2 = "a0000000-0000-0000-0000-000000000002";
        const string Cheque = "c0000000-0000-0000-0000-000000000001", Egreso = "e0000000-0000-0000-0000-000000000001";
        const string Gone = "b0000000-0000-0000-0000-000000000009", Factura = "b0000000-0000-0000-0000-000000000010";
        readonly Stand stand;
        /// <summary>
        /// xUnit builds a new instance for each test, so the store is reset before every one.
        /// </summary>
        public ReferenceJobTests(Stand stand) { this.stand = stand; stand.ResetStore(); }

        /// <summary>
        /// n must be a single digit to form a full guid.
        /// </summary>
        string Doc(int n) => "f0000000-0000-0000-0000-00000000000" + n;

        [Fact]
        public void Option1ReferencesTheSystemDocumentsFoundInTheStoreAndNotYetReferenced()
        {
            // Run gets the window answers as a comma list plus the job arguments, and returns the
            // output, which holds the FORM lines printed for each window shown.
            string output = stand.Run("-,Finalizar", stand.Args("1", "add.log"));
            // A poliza (Sistema 1) is tagged Accounting (0), a bank document (Sistema 2) Contability (1).
            Assert.Equal(new[] { Poliza1 + ":0" }, stand.References(Doc(1)));
            Assert.Equal(new[] { Poliza2 + ":0" }, stand.References(Doc(2)));
            Assert.Equal(new[] { Cheque + ":1" }, stand.References(Doc(4)));
            // Three documents hold a reference afterwards but only two are inserted, so one of
            // them already had its reference.
            string log = stand.LogText("add.log");
            Assert.Contains("Poliza de Diario,\tejercicio: 2020,\tperiodo: 3,\tnúmero: 11,\tguid: " + Poliza1, log);
            Assert.Contains("Cheque,\ttipo: CH,\tcuenta: 0102,\tfolio: 21,\tguid: " + Cheque, log);
            Assert.Contains("Total de referencias insertadas: 2", log);
            Assert.Contains("Total de registros con asociación reconstruida: 2", output);
        }

        [Fact]
        public void Option2RemovesContabilidadReferencesThatTheSystemNoLongerHas()
        {
            // The reference to Gone is removed and logged, while the references to Factura and
            // Egreso stay.
            stand.Run("-,Finalizar", stand.Args("2", "remove.log"));
            Assert.Equal(new[] { Factura + ":0" }, stand.References(Doc(8)));
            Assert.Equal(new[] { Egreso + ":1" }, stand.References(Doc(6)));
            string log = stand.LogText("remove.log");
            Assert.Contains("Referencias a borradas:", log);
            Assert.Contains(Gone, log);
            Assert.Contains("Total de referencias eliminadas: 1", log);
        }

        [Fact]
        public void Option3RemovesThenAdds()
        {
            stand.Run("-,Finalizar", stand.Args("3", "both.log"));
            Assert.Equal(new[] { Factura + ":0" }, stand.References(Doc(8)));
            Assert.Equal(new[] { Cheque + ":1" }, stand.References(Doc(4)));
            string log = stand.LogText("both.log");
            // The removal total must appear in the log before the insertion total.
            Assert.True(log.IndexOf("Total de referencias eliminadas: 1") < log.IndexOf("Total de referencias insertadas: 2"), log);
        }

        [Theory]
        [InlineData("1", null, "Ocurrio un error al obtener la conexion al ADD")]
        [InlineData("2", null, "Ocurrio un error al obtener la conexion al ADD, consulte la bitacora para mas información")]
        [InlineData("1", "2", "Ocurrio un error al obtener la conexion al ADD, consulte la bitacora para mas información")]
        public void ProviderSqlStopsAtTheEncryptedConnectionData(string option, string repair, string error)
        {
            // On the SQL store the job stops at an error window, and the reference of Doc(2) is
            // left as Poliza2 tagged 0.
            stand.ResetStore("SQL");
            var args = new System.Collections.Generic.List<string>(stand.Args(option, "sql.log"));
            if (repair != null) args.Add(repair);
            string output = stand.Run("-,Finalizar", args.ToArray());
            Assert.Contains("FORM|Selecciona salida|" + error, output);
            Assert.Equal(new[] { Poliza2 + ":0" }, stand.References(Doc(2)));
            System.IO.File.Delete(stand.Log("sql.txt"));
        }

        [Fact]
        public void TheStatusRepairIsForSqlIndexesOnly()
        {
            // On the default store the added repair argument makes the job log that it is only for
            // SQL indexes, and it inserts nothing.
            var args = new System.Collections.Generic.List<string>(stand.Args("1", "repair.log")) { "2" };
            stand.Run("-,Finalizar", args.ToArray());
            Assert.Contains("Este proceso es exclusivo para índices en SQL", stand.LogText("repair.log"));
            Assert.DoesNotContain("Total de referencias insertadas", stand.LogText("repair.log"));
        }
    }
}
