/*
 * Calls the store-backed operations of both service contracts for a Lucene and a SQL company. The
 * tests check the answers, or the files that StoreFile locates in the store, for certificate
 * password checks, certificate locking, period queries by RFC, document existence and updateXML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CFDStamp.Tests
{
    /// <summary>
    /// The jobs that answer from the document store, called on the hosted services as a client
    /// calls them, for a company of each storage kind: certificates, stored-document queries and
    /// updateXML.
    /// </summary>
    public class StoreTests : IClassFixture<Servers>
    {
        readonly Servers servers;
        readonly IStampServiceDocStyle docStyle;
        readonly IStampService stamp;

        public StoreTests(Servers servers)
        {
            this.servers = servers;
            docStyle = servers.Client<IStampServiceDocStyle>("StampServiceDocStyle");
            stamp = servers.Client<IStampService>("StampService");
        }

        /// <summary>
        /// StampService takes the password as base64 of its Encoding.Default bytes, while
        /// StampServiceDocStyle takes it plain.
        /// </summary>
        static string Base64(string text) => Convert.ToBase64String(Encoding.Default.GetBytes(text));

        [Theory]
        [InlineData(Servers.Lucene)]
        [InlineData(Servers.Sql)]
        public void The_certificate_password_opens_the_key_of_the_certificate(string company)
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop, company);
            // With an empty RFC the right password is accepted. On StampService the issuer's RFC
            // passes, but another RFC fails even with the right password. A wrong password also
            // fails, and so does an unknown certificate id.
            Assert.True(docStyle.ValidateCertificatePassword(session, Servers.Certificate, Servers.Password, ""));
            Assert.True(stamp.ValidateCertificatePassword(session, Servers.Certificate, Base64(Servers.Password), Servers.Rfc));
            Assert.False(docStyle.ValidateCertificatePassword(session, Servers.Certificate, "wrong", ""));
            Assert.False(stamp.ValidateCertificatePassword(session, Servers.Certificate, Base64(Servers.Password), "EKU9003173C9"));
            Assert.False(docStyle.ValidateCertificatePassword(session, Guid.NewGuid().ToString(), Servers.Password, ""));
        }

        [Fact]
        public void Locking_a_certificate_is_recorded_in_the_store()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            stamp.LockCertificate(session, Servers.Certificate, true);
            // Locking is checked in the certificate's stored JSON file, which must contain a
            // "locked" key afterwards.
            Assert.Contains("\"locked\"", File.ReadAllText(servers.StoreFile(Servers.Lucene, Servers.Certificate, "json")));
        }

        [Theory]
        [InlineData(Servers.Lucene)]
        [InlineData(Servers.Sql)]
        public void Queries_answer_the_documents_of_the_period_and_RFC(string company)
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop, company);
            // The unique receiver RFCs for March are sorted ordinally before comparing, so the
            // order the service answers them in does not matter.
            var unique = stamp.GetDocFieldsUniqueInPeriod(session, new[] { "receptor rfc" }, Servers.Rfc, "2024-03-01", "2024-03-31");
            Assert.Equal(new[] { "EKU9003173C9", "XAXX010101000" }, unique.Select(f => f.Value).OrderBy(v => v, StringComparer.Ordinal));
            // Unlike the unique query, this one answers one value per document, so serie A appears
            // twice; an RFC without documents answers an empty list.
            Assert.Equal(new List<string> { "A", "A", "B" }, stamp.GetDocFieldsInPeriod(session, "serie", Servers.Rfc, "2024-01-01", "2024-12-31", 0, 10));
            Assert.Empty(stamp.GetDocFieldsInPeriod(session, "serie", "XAXX010101000", "2024-01-01", "2024-12-31", 0, 10));
            // DocumentsExist answers only the ids found in the store, so the random guid is
            // dropped.
            Assert.Equal(new List<string> { "6f0e1c3a-0000-4000-8000-000000000003" },
                stamp.DocumentsExist(session, new List<string> { "6f0e1c3a-0000-4000-8000-000000000003", Guid.NewGuid().ToString() }));
        }

        [Theory]
        [InlineData(Servers.Lucene)]
        [InlineData(Servers.Sql)]
        public void UpdateXML_adds_the_attribute_to_the_stored_XML(string company)
        {
            const string document = "d0000000-0000-0000-0000-000000000003";
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop, company);
            // The XPath selects the Receptor element whatever its namespace, and the Nombre
            // attribute is set to the value. The stored XML file must then hold it, and an XPath
            // matching nothing answers false.
            Assert.True(docStyle.updateXML("//*[local-name()='Receptor']", "CLIENTE DOS", "Nombre", document, session));
            Assert.Contains("Nombre=\"CLIENTE DOS\"", File.ReadAllText(servers.StoreFile(company, document, "xml")));
            Assert.False(docStyle.updateXML("//*[local-name()='NoExiste']", "x", "y", document, session));
        }
    }
}
