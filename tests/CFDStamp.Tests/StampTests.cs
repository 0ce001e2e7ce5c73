/*
 * Drives the stamping services end to end through clients of the shared Servers fixture. A test
 * logs in, stamps an example file as a document type, and Servers.Id takes the document guid from
 * the answer. Servers.Wait then polls the company's store for a term of that guid, optionally
 * until it has a given value, and PacRecord reads what the PAC stamped at an offset, so each
 * result is checked both in the store and at the PAC. Both service contracts must answer the same
 * stamp, original string and seal.
 */
using System;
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
        readonly Servers servers;
        readonly IStampServiceDocStyle docStyle;
        readonly IStampService stamp;

        public StampTests(Servers servers)
        {
            this.servers = servers;
            // Both clients reach the same hosted services, so the tests can compare their answers
            // for one document.
            docStyle = servers.Client<IStampServiceDocStyle>("StampServiceDocStyle");
            stamp = servers.Client<IStampService>("StampService");
        }

        [Fact]
        public void An_invoice_is_sealed_stamped_and_its_stamp_read_back()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            string guid = Servers.Id(servers.Stamp(session, "factura.xml", "Factura"));
            // Waiting for the uuid lets the worker finish stamping; the status is then awaited
            // until it reads 3, and the PAC record must hold the same uuid.
            string uuid = servers.Wait(Servers.Lucene, guid, "uuid");
            Assert.Equal("3", servers.Wait(Servers.Lucene, guid, "status", "3"));
            Assert.Contains(uuid, servers.PacRecord(Servers.AdminPAQOffset));

            var timbre = docStyle.GetTimbre(session, guid);
            Assert.Equal(uuid, timbre.UUID);
            Assert.Equal(uuid, stamp.GetTimbre(session, guid).UUID);
            // GetTimbreItems takes its session and document id as Parameter elements of a
            // DocumentParameters XML and answers the stamp as Key/Value items, one of them the
            // UUID.
            Assert.Contains("Key=\"UUID\" Value=\"" + uuid + "\"", docStyle.GetTimbreItems(
                "<DocumentParameters><Parameter Type=\"session\" Key=\"id\" Value=\"" + session + "\" /><Parameter Type=\"document\" Key=\"id\" Value=\"" + guid + "\" /></DocumentParameters>"));

            string original = docStyle.GetOriginalString(session, guid, MetadataType.CFDI);
            Assert.StartsWith("||4.0|A|1|", original);
            // The session may carry the company after a ■ separator: the real session gives the
            // same string, while an unknown session "x" gives null or empty.
            Assert.Equal(original, stamp.GetOriginalString(session + "■" + Servers.Lucene, guid, MetadataType.CFDI));
            Assert.True(string.IsNullOrEmpty(stamp.GetOriginalString("x■" + Servers.Lucene, guid, MetadataType.CFDI)));
            // The timbrefiscaldigital metadata gives the stamp's own original string, which starts
            // with version 1.1 and the uuid.
            Assert.StartsWith("||1.1|" + uuid + "|", stamp.GetOriginalString(session, guid, MetadataType.timbrefiscaldigital));

            string sello = stamp.GetSello(session, guid);
            Assert.Equal(sello, timbre.selloCFD);
            var certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "documents", "EJE010203AB4.cer"));
            // The seal is checked with the public RSA key of the issuer's certificate file: it
            // must be a base64 SHA256 signature of the UTF-8 bytes of the CFDI original string.
            Assert.True(((RSACryptoServiceProvider)certificate.PublicKey.Key).VerifyData(Encoding.UTF8.GetBytes(original), "SHA256", Convert.FromBase64String(sello)));
        }

        [Theory]
        [InlineData(SaciEntities.Sessions.Type.CFDIContextNominas, Servers.Lucene, "nomina.xml", "Nomina33", Servers.NominasOffset)]
        [InlineData(SaciEntities.Sessions.Type.Desktop, Servers.Sql, "retenciones.xml", "Retencion33", Servers.RetencionesOffset)]
        public void Payroll_and_withholding_go_through_their_queues_to_their_PAC(SaciEntities.Sessions.Type appType, string company, string file, string type, int pac)
        {
            string guid = Servers.Id(servers.Stamp(servers.Login(appType, company), file, type));
            Assert.Contains(servers.Wait(company, guid, "uuid"), servers.PacRecord(pac));
            Assert.Equal("3", servers.Wait(company, guid, "status", "3"));
        }

        [Fact]
        public void A_document_sent_twice_is_issued_and_stamped_once()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            string guid = Servers.Id(servers.Stamp(session, "factura.xml", "Factura"));
            string uuid = servers.Wait(Servers.Lucene, guid, "uuid");
            // Stamping again with id: guid answers the same document id instead of a new one.
            Assert.Equal(guid, Servers.Id(servers.Stamp(session, "factura.xml", "Factura", id: guid)));
            // The pause gives the worker time to handle the second request before checking that
            // the uuid did not change and that the PAC recorded it only once.
            Thread.Sleep(2000);
            Assert.Equal(uuid, servers.Wait(Servers.Lucene, guid, "uuid"));
            Assert.Single(Regex.Matches(servers.PacRecord(Servers.AdminPAQOffset), uuid));
        }

        [Fact]
        public void A_wrong_password_is_answered_and_stored_as_the_error_status()
        {
            // The fourth argument is the certificate password; with a wrong one the answer carries
            // a validation error parameter but still names a stored document.
            string answer = servers.Stamp(servers.Login(SaciEntities.Sessions.Type.Desktop), "factura.xml", "Factura", "wrong");
            Assert.Contains("Type=\"validation\" Key=\"error\"", answer);
            Assert.Equal("12001", servers.Wait(Servers.Lucene, Servers.Id(answer), "errorStatus"));
            // The test expects Wait to answer null for a term the document never gets.
            Assert.Null(servers.Wait(Servers.Lucene, Servers.Id(answer), "uuid"));
        }

        [Fact]
        public void A_document_the_PAC_refuses_is_stored_with_its_error()
        {
            // With hours: -80 the test expects the PAC to refuse the document, so its refusal code
            // and the Error status are stored and no uuid is.
            string guid = Servers.Id(servers.Stamp(servers.Login(SaciEntities.Sessions.Type.Desktop), "factura.xml", "Factura", hours: -80));
            Assert.Equal("401", servers.Wait(Servers.Lucene, guid, "errorStatus"));
            Assert.Equal(((int)MetadataEstatus.Error).ToString(), servers.Wait(Servers.Lucene, guid, "status"));
            Assert.Null(servers.Wait(Servers.Lucene, guid, "uuid"));
        }

        [Fact]
        public void AdditionalServices_answers_from_what_the_PAC_stamped_for_the_RFC()
        {
            string guid = Servers.Id(servers.Stamp(servers.Login(SaciEntities.Sessions.Type.Desktop), "factura.xml", "Factura"));
            string uuid = servers.Wait(Servers.Lucene, guid, "uuid");
            Func<string, string> parameters = rfc => "<DocumentParameters><Parameter Type=\"document\" Key=\"type\" Value=\"Factura\" />"
                + "<Parameter Type=\"document\" Key=\"rfc\" Value=\"" + rfc + "\" /></DocumentParameters>";
            // The consulta service looks up the RFC given in the parameters: the issuer's RFC
            // lists the uuid just stamped, and an RFC with no stamps answers an empty Timbrados
            // array.
            Assert.Contains(uuid, docStyle.AdditionalServices(parameters(Servers.Rfc), "consulta"));
            Assert.Contains("\"Timbrados\":[]", docStyle.AdditionalServices(parameters("XAXX010101000"), "consulta"));
        }

        [Fact]
        public void Issue_seals_a_legacy_CFD()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            var cfd = Serializer.DeserializeObject<DSLCommon.CFD.Comprobante>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "documents", "cfd.xml")));
            // Issue takes the certificate id, the password as base64 of its Encoding.Default bytes
            // and an empty RFC, and answers the new document's guid.
            string guid = stamp.Issue(session, Servers.Certificate, Convert.ToBase64String(Encoding.Default.GetBytes(Servers.Password)), "", cfd);
            servers.Wait(Servers.Lucene, guid, "sello");
            // Waiting on sello makes sure sealing is done; Term then reads the status once,
            // without polling, and the sealed legacy CFD is expected at 2.
            Assert.Equal("2", servers.Term(Servers.Lucene, guid, "status"));
            Assert.False(string.IsNullOrEmpty(stamp.GetSello(session, guid)));
        }
    }
}
