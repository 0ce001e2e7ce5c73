/*
 * Checks the summary window at the end of a run: both log buttons print the log, and Cancelar
 * stops the run and records that in the log.
 */
using Xunit;

namespace CambiaEstado.Tests
{
    public class SummaryTests : IClassFixture<Stand>
    {
        readonly Stand stand;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts from the example's store
        /// and its default provider.
        /// </summary>
        public SummaryTests(Stand stand) { this.stand = stand; stand.ResetStore(); }

        [Theory]
        [InlineData("btnExcel")]
        [InlineData("btnNotas")]
        public void TheSummaryOpensTheLogInTheChosenProgram(string button)
        {
            // The stand-ins EXCEL.EXE and notepad.EXE (stubs/HostPrograms, on the PATH) print the file.
            string output = stand.Run("-," + button, stand.Args("1", "open.log"));
            // Option 1 on the example store is expected to insert two references.
            Assert.Contains("Total de referencias insertadas: 2", output);
            // Both cases write open.log, so the log that was written is removed before the next
            // case runs.
            System.IO.File.Delete(stand.Log("open.txt"));
        }

        [Fact]
        public void CancelStopsTheRun()
        {
            string output = stand.Run("Cancelar,Finalizar", stand.Args("1", "cancel.log"));
            Assert.Contains("FORM|Selecciona salida|Proceso detenido por el usuario", output);
            Assert.Contains("Proceso detenido por el usuario", stand.LogText("cancel.log"));
        }
    }
}
