using System.IO;
using Xunit;

namespace CambiaEstado.Tests
{
    public class StartTests : IClassFixture<Stand>
    {
        readonly Stand stand;
        public StartTests(Stand stand) { this.stand = stand; }

        string[] Args(string system, string log) => new[] { Stand.Company, system, "Data Source=127.0.0.1,1;Initial Catalog=ctEMPRESA;User ID=sa;Password=x;Connect Timeout=1", "7", "1", "2020-01-01", "2020-12-31", stand.Log(log) };

        [Fact]
        public void FewerThanEightArgumentsAreRefused()
        {
            string output = stand.Run("OK,OK", Stand.Company, "11");
            Assert.Contains("FORM|Aviso|No se recibieron los parametros correctos", output);
        }

        [Theory]
        [InlineData("11", "BriteVex Contabilidad")]
        [InlineData("201", "BriteVex Bancos")]
        [InlineData("7", "BriteVex")]
        public void TitleFollowsTheSystem(string system, string title)
        {
            string output = stand.Run("-,Finalizar", Args(system, "title" + system + ".log"));
            Assert.Contains("FORM|" + title + "|", output);
            Assert.Contains("FORM|Selecciona salida|Error en apertura de BD", output);
        }
    }
}
