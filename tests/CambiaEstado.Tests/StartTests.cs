/*
 * Checks how CambiaEstado starts: the argument count, an existing log file, a company the store
 * does not hold, and the window title chosen by the system code. Each test passes Run a
 * comma-separated answers string and searches the printed output for FORM|title|message lines. All
 * tests of the class share one Stand.
 */
using System.IO;
using Xunit;

namespace CambiaEstado.Tests
{
    public class StartTests : IClassFixture<Stand>
    {
        readonly Stand stand;
        public StartTests(Stand stand) { this.stand = stand; }

        [Fact]
        public void FewerThanEightArgumentsAreRefused()
        {
            // Only the company and the system are passed, two of the eight arguments that Args
            // builds.
            string output = stand.Run("OK,OK", Stand.Company, "11");
            Assert.Contains("FORM|Aviso|No se recibieron los parametros correctos", output);
        }

        [Fact]
        public void AnExistingLogIsOverwrittenOnlyWhenTheUserAgrees()
        {
            File.WriteAllText(stand.Log("kept.log"), "old");
            // Answering No to the overwrite prompt leaves the old log untouched, and the run then
            // asks for another path.
            string output = stand.Run("No,OK,OK", stand.Args("1", "kept.log"));
            Assert.Contains("FORM|Bitácora|Ya existe el archivo de bitácora. ¿Desea sobrescribirlo?", output);
            Assert.Contains("|El proceso genera bitácora, es necesario modificar ruta y/o nombre del archivo", output);
            Assert.Equal("old", File.ReadAllText(stand.Log("kept.log")));

            // After Yes, the test expects kept.log to be gone and the run's totals to be in
            // kept.txt, which LogText reads.
            output = stand.Run("Yes,-,Finalizar", stand.Args("1", "kept.log"));
            Assert.False(File.Exists(stand.Log("kept.log")));
            Assert.Contains("Total de referencias insertadas", stand.LogText("kept.log"));
        }

        [Fact]
        public void ACompanyWithoutProviderStopsWithTheError()
        {
            string[] args = stand.Args("1", "noprovider.log");
            // Guid.Empty matches no company folder in the store.
            args[0] = System.Guid.Empty.ToString();
            string output = stand.Run("OK,OK", args);
            Assert.Contains("FORM|Error|Hubo errores al obtener el provider de la empresa, revisar la bitacora", output);
            // The store answers 404, read as an empty reply: nothing is logged, so Main adds its own message.
            Assert.Contains("|No se encontró la aplicación BriteVex o la empresa no tiene ADD asignado", output);
            Assert.DoesNotContain("FORM|BriteVex", output);
        }

        [Theory]
        [InlineData("11", "BriteVex Contabilidad")]
        [InlineData("201", "BriteVex Bancos")]
        [InlineData("7", "BriteVex")]
        public void TitleFollowsTheSystem(string system, string title)
        {
            // The system code picks the title: 11 and 201 add a suffix to the name, and 7 shows
            // the name alone.
            string output = stand.Run("-,Finalizar", stand.Args("1", "title" + system + ".log", system));
            Assert.Contains("FORM|" + title + "|", output);
        }
    }
}
