/*
 * Serves example files from a python3 http.server process on a free loopback port, and calls the
 * web-facing operations against it over WCF. WebServer starts the process, waits until its port
 * accepts a TCP connection, and kills it when the fixture is disposed. The tests compare what the
 * services answer with the same files read from the repository root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using Xunit;

namespace CFDStamp.Tests
{
    /// <summary>
    /// Python's http.server over 002_CFDStamp/example/web on a free port of 127.0.0.1.
    /// </summary>
    public class WebServer : IDisposable
    {
        /// <summary>
        /// The root is the nearest folder, from the output folder upward, that holds Parts.slnx.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Url;
        readonly Process process;

        public WebServer()
        {
            int port = Servers.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            process = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 " + port + " --directory \"" + Path.Combine(Root, "002_CFDStamp/example/web") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Retries the connection every 100 ms and rethrows after 102 failed tries, about ten
            // seconds, so a server that never starts fails the fixture.
            for (int i = 0; ; i++)
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) { if (i > 100) throw; System.Threading.Thread.Sleep(100); }
        }

        static string FindRoot(string folder)
        {
            // TrimEnd('/') makes GetDirectoryName go one folder up rather than stop at a trailing
            // slash. If no folder holds Parts.slnx, the walk reaches the root, GetDirectoryName
            // answers null and Path.Combine throws.
            return File.Exists(Path.Combine(folder, "Parts.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    /// <summary>
    /// GetUrlCaptcha (StampServiceDocStyle) and RFCVerificationServices, hosted by the application
    /// server stand-in and called over WCF, answer from the URL, file or XML they are given.
    /// </summary>
    public class WebServicesTests : IClassFixture<Servers>, IClassFixture<WebServer>
    {
        readonly WebServer web;
        readonly IStampServiceDocStyle docStyle;
        readonly IRFCVerificationServices rfcServices;
        readonly IStampService stamp;

        public WebServicesTests(Servers servers, WebServer web)
        {
            this.web = web;
            docStyle = servers.Client<IStampServiceDocStyle>("StampServiceDocStyle");
            rfcServices = servers.Client<IRFCVerificationServices>("RFCVerificationServices");
            stamp = servers.Client<IStampService>("StampService");
        }

        static string Example(string path)
        {
            return File.ReadAllText(Path.Combine(WebServer.Root, path));
        }

        [Fact]
        public void GetUrlCaptcha_answers_the_content_of_the_url()
        {
            Assert.Equal(Example("002_CFDStamp/example/web/captcha.html"), docStyle.GetUrlCaptcha(web.Url + "captcha.html"));
        }

        [Fact]
        public void getFileContentByHttps_answers_the_file_name_at_the_path()
        {
            // The file name is appended to the base URL given as the second argument.
            Assert.Equal(Example("002_CFDStamp/example/web/repositorio/catalogos.txt"), rfcServices.getFileContentByHttps("catalogos.txt", web.Url + "repositorio"));
        }

        [Fact]
        public void A_url_or_file_that_does_not_exist_is_a_fault()
        {
            // A 404 from the server reaches the client as a FaultException for both operations.
            Assert.Throws<FaultException>(() => docStyle.GetUrlCaptcha(web.Url + "nada.html"));
            Assert.Throws<FaultException>(() => rfcServices.getFileContentByHttps("nada.txt", web.Url + "repositorio"));
        }

        [Fact]
        public void VerificateRFC_answers_from_the_CSD_list_once_it_is_loaded()
        {
            stamp.startDownloadList("CSD");
            System.Collections.Generic.List<DoctoDigital.RFCVerificationResult> results = null;
            // The CSD list loads in the background after startDownloadList, so VerificateRFC is
            // retried every 200 ms, up to 150 times, until the first RFC reads Registrado. The
            // statuses are compared in the order the RFCs were asked.
            for (int i = 0; i < 150 && (results == null || results[0].Status != DoctoDigital.RFCStatus.Registrado); i++, System.Threading.Thread.Sleep(200))
                results = rfcServices.VerificateRFC(new[] { "EJE010203AB4", "XAXX010101000" }, (int)DoctoDigital.VerificationType.RFCNomina);
            Assert.Equal(new[] { DoctoDigital.RFCStatus.Registrado, DoctoDigital.RFCStatus.NoRegistrado }, results.Select(r => r.Status).ToArray());
        }

        [Theory]
        [InlineData("valid.xml")]
        [InlineData("invalid.xml", "'Num' attribute is invalid", "'Fecha' attribute is invalid")]
        public void ValidateXmlSchema_answers_the_schema_errors_of_the_xml(string xml, params string[] errors)
        {
            var messages = rfcServices.ValidateXmlSchema(Example("006_ValidatorBase/example/" + xml), Example("006_ValidatorBase/example/poliza.xsd"));
            // valid.xml passes no expected errors, so it must answer no messages; otherwise the
            // messages must match the expected fragments in count and order.
            Assert.Equal(errors.Length, messages.Count);
            for (int i = 0; i < errors.Length; i++)
                Assert.Contains(errors[i], messages[i]);
        }
    }
}
