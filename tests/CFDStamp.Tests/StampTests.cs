using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DSLCommon;
using Xunit;

namespace CFDStamp.Tests
{
    /// <summary>
    /// StampDocument as a client calls it: the document is sealed with the company's certificate,
    /// queued by its type and stamped at the PAC by the queue's worker; then the stamp is read back.
    /// </summary>
    public class StampTests : IClassFixture<Servers>
    {
        const string Certificate = "c5d00000-0000-0000-0000-000000000001", Password = "12345678a";
        readonly Servers servers;
        readonly IStampServiceDocStyle docStyle;
        readonly IStampService stamp;

        public StampTests(Servers servers)
        {
            this.servers = servers;
            docStyle = servers.Client<IStampServiceDocStyle>("StampServiceDocStyle");
            stamp = servers.Client<IStampService>("StampService");
        }

        /// <summary>StampDocument of an example document dated hours before now (every PAC's clock is within one hour).</summary>
        string Stamp(string session, string file, string type, string password = Password, double hours = -2, string id = "")
        {
            string xml = Regex.Replace(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "documents", file)),
                "(Fecha|FechaExp)=\"[^\"]*\"", "$1=\"" + DateTime.Now.AddHours(hours).ToString("yyyy-MM-ddTHH:mm:ss") + "\"");
            var parameters = new DocumentParameters { Version = "1.0" };
            foreach (var item in new[] { new[] { "session", "id", session }, new[] { "document", "id", id }, new[] { "document", "type", type },
                new[] { "document", "xml", xml }, new[] { "certificate", "id", Certificate }, new[] { "certificate", "password", password } })
                parameters.Parameters.Add(new Parameter { Type = item[0], Key = item[1], Value = item[2] });
            return docStyle.StampDocument(Serializer.SerializeObject(parameters));
        }

        static string Id(string answer) => Regex.Match(answer, "Key=\"id\" Value=\"([^\"]+)\"").Groups[1].Value;

        /// <summary>A term of the stored document, once the queue has stamped it or failed.</summary>
        string Stored(string company, string guid, string term, string until = "uuid|errorStatus")
        {
            string file = servers.StoreFile(company, guid, "json"), text = "";
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 30; Thread.Sleep(200))
                if (File.Exists(file) && Regex.IsMatch(text = File.ReadAllText(file), "\"(" + until + ")\""))
                    break;
            var match = Regex.Match(text, "\"Name\": \"" + term + "\",\\s*\"Value\": \"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        string PacRecord(int offset) => File.ReadAllText(Path.Combine(servers.Store, "pac" + offset, "stamped.json"));

        [Fact]
        public void An_invoice_is_sealed_stamped_and_its_stamp_read_back()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            string guid = Id(Stamp(session, "factura.xml", "Factura"));
            string uuid = Stored(Servers.Lucene, guid, "uuid");
            Assert.Equal("3", Stored(Servers.Lucene, guid, "status"));
            Assert.Contains(uuid, PacRecord(Servers.AdminPAQOffset));

            var timbre = docStyle.GetTimbre(session, guid);
            Assert.Equal(uuid, timbre.UUID);
            Assert.Equal(uuid, stamp.GetTimbre(session, guid).UUID);
            Assert.Contains("Key=\"UUID\" Value=\"" + uuid + "\"", docStyle.GetTimbreItems(
                "<DocumentParameters><Parameter Type=\"session\" Key=\"id\" Value=\"" + session + "\" /><Parameter Type=\"document\" Key=\"id\" Value=\"" + guid + "\" /></DocumentParameters>"));

            string original = docStyle.GetOriginalString(session, guid, MetadataType.CFDI);
            Assert.StartsWith("||4.0|A|1|", original);
            Assert.Equal(original, stamp.GetOriginalString("x■" + Servers.Lucene, guid, MetadataType.CFDI));
            Assert.StartsWith("||1.1|" + uuid + "|", stamp.GetOriginalString(session, guid, MetadataType.timbrefiscaldigital));

            string sello = stamp.GetSello(session, guid);
            Assert.Equal(sello, timbre.selloCFD);
            var certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "documents", "EJE010203AB4.cer"));
            Assert.True(((RSACryptoServiceProvider)certificate.PublicKey.Key).VerifyData(Encoding.UTF8.GetBytes(original), "SHA256", Convert.FromBase64String(sello)));
        }

        [Theory]
        [InlineData(SaciEntities.Sessions.Type.CFDIContextNominas, Servers.Lucene, "nomina.xml", "Nomina33", Servers.NominasOffset)]
        [InlineData(SaciEntities.Sessions.Type.Desktop, Servers.Sql, "retenciones.xml", "Retencion33", Servers.RetencionesOffset)]
        public void Payroll_and_withholding_go_through_their_queues_to_their_PAC(SaciEntities.Sessions.Type appType, string company, string file, string type, int pac)
        {
            string guid = Id(Stamp(servers.Login(appType, company), file, type));
            Assert.Contains(Stored(company, guid, "uuid"), PacRecord(pac));
            Assert.Equal("3", Stored(company, guid, "status"));
        }

        [Fact]
        public void A_document_sent_twice_is_issued_and_stamped_once()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            string guid = Id(Stamp(session, "factura.xml", "Factura"));
            string uuid = Stored(Servers.Lucene, guid, "uuid");
            Assert.Equal(guid, Id(Stamp(session, "factura.xml", "Factura", id: guid)));
            Thread.Sleep(2000);
            Assert.Equal(uuid, Stored(Servers.Lucene, guid, "uuid"));
            Assert.Single(Regex.Matches(PacRecord(Servers.AdminPAQOffset), uuid));
        }

        [Fact]
        public void A_wrong_password_is_answered_and_stored_as_the_error_status()
        {
            string answer = Stamp(servers.Login(SaciEntities.Sessions.Type.Desktop), "factura.xml", "Factura", "wrong");
            Assert.Contains("Type=\"validation\" Key=\"error\"", answer);
            Assert.Equal("12001", Stored(Servers.Lucene, Id(answer), "errorStatus"));
            Assert.Null(Stored(Servers.Lucene, Id(answer), "uuid"));
        }

        [Fact]
        public void A_document_the_PAC_refuses_is_stored_with_its_error()
        {
            string guid = Id(Stamp(servers.Login(SaciEntities.Sessions.Type.Desktop), "factura.xml", "Factura", hours: -80));
            Assert.Equal("401", Stored(Servers.Lucene, guid, "errorStatus"));
            Assert.Equal(((int)MetadataEstatus.Error).ToString(), Stored(Servers.Lucene, guid, "status"));
            Assert.Null(Stored(Servers.Lucene, guid, "uuid"));
        }

        [Fact]
        public void AdditionalServices_answers_from_what_the_PAC_stamped_for_the_RFC()
        {
            string guid = Id(Stamp(servers.Login(SaciEntities.Sessions.Type.Desktop), "factura.xml", "Factura"));
            string uuid = Stored(Servers.Lucene, guid, "uuid");
            Func<string, string> parameters = rfc => "<DocumentParameters><Parameter Type=\"document\" Key=\"type\" Value=\"Factura\" />"
                + "<Parameter Type=\"document\" Key=\"rfc\" Value=\"" + rfc + "\" /></DocumentParameters>";
            Assert.Contains(uuid, docStyle.AdditionalServices(parameters(Servers.Rfc), "consulta"));
            Assert.Contains("\"Timbrados\":[]", docStyle.AdditionalServices(parameters("XAXX010101000"), "consulta"));
        }

        [Fact]
        public void Issue_seals_a_legacy_CFD()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            var cfd = Serializer.DeserializeObject<DSLCommon.CFD.Comprobante>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "documents", "cfd.xml")));
            string guid = stamp.Issue(session, Certificate, Convert.ToBase64String(Encoding.Default.GetBytes(Password)), "", cfd);
            Assert.Equal("2", Stored(Servers.Lucene, guid, "status", "sello"));
            Assert.False(string.IsNullOrEmpty(stamp.GetSello(session, guid)));
        }
    }
}
