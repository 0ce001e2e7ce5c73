/*
 * Tests the stamping of the five electronic accounting document kinds along two paths: over WCF
 * through StampServiceDocStyle, where every call must end in a fault naming the token, and
 * in-process through BehindTheCheck, which runs the pre-issue and issue steps of CallAsyncServices
 * in an application domain of its own. The Servers fixture supplies the login, the WCF clients,
 * the store folder and the Term and StoreFile lookups the tests read results from. Kinds links
 * each kind name to its model type and the XSLT of its original string, and both classes use it.
 * Example documents come from the web root and are varied by changing one root attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using System.Xml.Xsl;
using DSLCommon;
using DSLCommon.CFDI;
using SaciEntities.Sessions.Etc;
using Xunit;

namespace CFDStamp.Tests
{
    /// <summary>
    /// The five electronic accounting documents 1.3: over WCF each operation ends at the licence
    /// check; behind it (CallAsyncServices in-process, as the service would call it after a valid
    /// token) each example document is pre-issued, sealed and stored.
    /// </summary>
    public class AccountingTests : IClassFixture<Servers>
    {
        readonly Servers servers;

        /// <summary>Per kind (the name of its example file and command): its model and the XSLT of its original string.</summary>
        internal static readonly Dictionary<string, (Type Model, string Xslt)> Kinds = new Dictionary<string, (Type, string)>
        {
            ["polizas"] = (typeof(PolizasSACI_1_3), "PolizasPeriodo_1_2.xslt"),
            ["balanza"] = (typeof(BalanzaSACI_1_3), "BalanzaComprobacion_1_2.xslt"),
            ["catalogo"] = (typeof(CatalogoSACI_1_3), "CatalogoCuentas_1_2.xslt"),
            ["auxctas"] = (typeof(AuxiliarCtasSACI_1_3), "AuxiliarCtas_1_2.xslt"),
            ["auxfolios"] = (typeof(RepAuxFolSACI_1_3), "AuxiliarFolios_1_2.xslt"),
        };

        public AccountingTests(Servers servers)
        {
            this.servers = servers;
        }

        static string ExampleXml(string kind)
        {
            // The kind is the file name without .xml, so it must also be a key of Kinds for the
            // later lookups to work.
            return File.ReadAllText(Path.Combine(WebServer.Root, "002_CFDStamp/example/documents", kind + ".xml"));
        }

        /// <summary>The example document with one root attribute changed.</summary>
        static string Changed(string kind, string attribute, string value)
        {
            // The document is round-tripped through XDocument, so the result can differ from the
            // file in layout and leaves out the XML declaration; SetAttributeValue adds the
            // attribute if the root lacks it.
            XDocument document = XDocument.Parse(ExampleXml(kind));
            document.Root.SetAttributeValue(attribute, value);
            return document.ToString();
        }

        static AccountingDocument Example(string kind, string xml = null)
        {
            // The cast succeeds only for models that derive from AccountingDocument, and an
            // unknown kind throws KeyNotFoundException at the Kinds lookup.
            return (AccountingDocument)Serializer.DeserializeObject(xml ?? ExampleXml(kind), Kinds[kind].Model);
        }

        /// <summary>The operation of StampServiceDocStyle for the kind, called over WCF on a new document (or on that one).</summary>
        string StampOverWcf(string kind, AccountingDocument document, string guid = null)
        {
            // Each call logs in again as a Desktop session; a null guid sends a new document, and
            // a given guid names one already stored.
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            IStampServiceDocStyle docStyle = servers.Client<IStampServiceDocStyle>("StampServiceDocStyle");
            var additional = new AdditionalAccounting();
            // Any kind without its own case, auxfolios included, takes the default branch, so a
            // kind added to Kinds also needs a case here and in BehindTheCheck.PreIssueAndIssue,
            // or its document fails the cast.
            switch (kind)
            {
                case "polizas": return docStyle.StampingAccounting_1_3(session, Servers.Certificate, Servers.Password, guid, (PolizasSACI_1_3)document, false, additional, MetadataEstatus.Issued);
                case "balanza": return docStyle.StampingBriefAccounting_1_3(session, Servers.Certificate, Servers.Password, guid, (BalanzaSACI_1_3)document, false, additional, MetadataEstatus.Issued);
                case "catalogo": return docStyle.StampingAccountingCatalog_1_3(session, Servers.Certificate, Servers.Password, guid, (CatalogoSACI_1_3)document, false, additional, MetadataEstatus.Issued);
                case "auxctas": return docStyle.StampingAuxiliarCtas_1_3(session, Servers.Certificate, Servers.Password, guid, (AuxiliarCtasSACI_1_3)document, false, additional, MetadataEstatus.Issued);
                default: return docStyle.StampingAuxiliarFolios_1_3(session, Servers.Certificate, Servers.Password, guid, (RepAuxFolSACI_1_3)document, false, additional, MetadataEstatus.Issued);
            }
        }

        /// <summary>Behind the check, in an application domain of its own (see <see cref="BehindTheCheck"/>).</summary>
        void PreIssueAndIssue(string kind, string company, Guid guid, string xml, string password)
        {
            // The Guid crosses into the other domain as a string, and the call goes through the
            // proxy cached for this fixture's endpoint.
            BehindTheCheck.For(servers).PreIssueAndIssue(kind, company, guid.ToString(), xml, password);
        }

        string Term(string company, Guid guid, string name) => servers.Term(company, guid.ToString(), name);

        string Status(string company, Guid guid) => Term(company, guid, "status");

        /// <summary>The seal of the stored document, checked against its certificate and its original string.</summary>
        string VerifiedSeal(string kind, string company, Guid guid)
        {
            // The original string is recomputed from the stored XML with the kind's XSLT, taken
            // from the xslt folder beside the test binaries.
            XElement stored = XElement.Load(servers.StoreFile(company, guid.ToString(), "xml"));
            var transform = new XslCompiledTransform();
            transform.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xslt", Kinds[kind].Xslt));
            var original = new StringWriter();
            transform.Transform(stored.CreateReader(), null, original);
            // The original string must open with the pipe-delimited version 1.3 and this fixed
            // next field, which fails early on a wrong XSLT or model.
            Assert.StartsWith("||1.3|EJE010203AB4|", original.ToString());
            var certificate = new X509Certificate2(Convert.FromBase64String((string)stored.Attribute("Certificado")));
            Assert.Equal("30001000000500001234", (string)stored.Attribute("noCertificado"));
            string seal = (string)stored.Attribute("Sello");
            // The seal must be an RSA PKCS#1 v1.5 signature with SHA-256 over the UTF-8 bytes of
            // the original string, checked with the key of the certificate embedded in the
            // document; the seal is returned so two documents can be compared.
            Assert.True(((RSA)certificate.PublicKey.Key).VerifyData(Encoding.UTF8.GetBytes(original.ToString()), Convert.FromBase64String(seal), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return seal;
        }

        [Theory]
        [InlineData("polizas")]
        [InlineData("balanza")]
        [InlineData("catalogo")]
        [InlineData("auxctas")]
        [InlineData("auxfolios")]
        public void Over_WCF_the_operation_ends_at_the_licence_check_with_nothing_sealed(string kind)
        {
            // The files of the Lucene company's documents folder are listed first, so the one file
            // the call adds can be singled out.
            string documents = Path.Combine(servers.Store, Servers.Lucene, "documents");
            var before = Directory.GetFiles(documents);
            // Anio is changed so the document is not the example XML as sent unchanged; compare
            // the duplicate test, where XML identical to a sealed one adds no file.
            var fault = Assert.Throws<FaultException>(() => StampOverWcf(kind, Example(kind, Changed(kind, "Anio", "2023"))));
            Assert.Contains("Token", fault.Message);
            // Before the check the operation only recorded the new document as Provisional: no body, no seal.
            string file = Assert.Single(Directory.GetFiles(documents).Except(before));
            // The single new file is JSON and its name is the new document's guid; its Provisional
            // status shows only the record was written.
            Assert.EndsWith(".json", file);
            Assert.Equal(((int)MetadataEstatus.Provisional).ToString(), Term(Servers.Lucene, new Guid(Path.GetFileNameWithoutExtension(file)), "status"));
        }

        [Theory]
        [InlineData("balanza")]
        [InlineData("catalogo")]
        [InlineData("auxctas")]
        [InlineData("auxfolios")]
        public void A_stored_document_sent_again_after_the_licence_refusal_is_refused_the_same_way(string kind)
        {
            // The document is first sealed in-process under this guid, then sent over WCF twice
            // with it; both refusals must name the token, so the first leaves nothing that changes
            // the second.
            Guid guid = Guid.NewGuid();
            PreIssueAndIssue(kind, Servers.Lucene, guid, ExampleXml(kind), Servers.Password);
            for (int i = 0; i < 2; i++)
                Assert.Contains("Token", Assert.Throws<FaultException>(() => StampOverWcf(kind, Example(kind), guid.ToString())).Message);
        }

        [Theory]
        [InlineData("polizas", Servers.Lucene)]
        [InlineData("polizas", Servers.Sql)]
        [InlineData("balanza", Servers.Lucene)]
        [InlineData("balanza", Servers.Sql)]
        [InlineData("catalogo", Servers.Lucene)]
        [InlineData("catalogo", Servers.Sql)]
        [InlineData("auxctas", Servers.Lucene)]
        [InlineData("auxctas", Servers.Sql)]
        [InlineData("auxfolios", Servers.Lucene)]
        [InlineData("auxfolios", Servers.Sql)]
        public void Behind_the_check_the_document_is_sealed_and_stored_and_a_changed_one_gets_another_seal(string kind, string company)
        {
            // Each kind runs once for the Lucene company and once for the Sql company of the
            // fixture.
            Guid first = Guid.NewGuid(), changed = Guid.NewGuid();
            PreIssueAndIssue(kind, company, first, ExampleXml(kind), Servers.Password);
            // After a successful issue the status is PreProcesado and no errorStatus term is set.
            Assert.Equal(((int)MetadataEstatus.PreProcesado).ToString(), Status(company, first));
            Assert.Null(Term(company, first, "errorStatus"));

            PreIssueAndIssue(kind, company, changed, Changed(kind, "Mes", "04"), Servers.Password);
            // Mes 04 changes the content, so both seals must verify and differ; equal seals would
            // mean the month did not reach the original string.
            Assert.NotEqual(VerifiedSeal(kind, company, first), VerifiedSeal(kind, company, changed));
        }

        [Theory]
        [InlineData("13", Servers.Password, "12023")]
        [InlineData("03", "wrong", "12001")]
        public void An_invalid_document_or_a_wrong_password_is_an_error_and_nothing_is_sealed(string month, string password, string code)
        {
            // Month 13 must give errorStatus 12023 and a wrong password 12001, each with status
            // Error.
            Guid guid = Guid.NewGuid();
            PreIssueAndIssue("polizas", Servers.Lucene, guid, Changed("polizas", "Mes", month), password);
            Assert.Equal(((int)MetadataEstatus.Error).ToString(), Status(Servers.Lucene, guid));
            Assert.Equal(code, Term(Servers.Lucene, guid, "errorStatus"));
            string xml = servers.StoreFile(Servers.Lucene, guid.ToString(), "xml");
            // A missing XML file and one without a Sello attribute both count as nothing sealed.
            Assert.False(File.Exists(xml) && File.ReadAllText(xml).Contains("Sello="));
        }

        [Fact]
        public void A_duplicate_of_a_sealed_document_is_found_and_no_new_document_is_made()
        {
            Guid guid = Guid.NewGuid();
            // The same changed XML is sealed in-process here and later sent over WCF without a
            // guid.
            string xml = Changed("balanza", "TipoEnvio", "C");
            PreIssueAndIssue("balanza", Servers.Lucene, guid, xml, Servers.Password);
            string sealedXml = File.ReadAllText(servers.StoreFile(Servers.Lucene, guid.ToString(), "xml"));
            // The file count and the sealed XML are taken before the WCF call, so the test can
            // show afterwards that the duplicate added no file and left the sealed document
            // unchanged.
            int count = Directory.GetFiles(Path.Combine(servers.Store, Servers.Lucene, "documents")).Length;

            Assert.Contains("Token", Assert.Throws<FaultException>(() => StampOverWcf("balanza", Example("balanza", xml))).Message);
            Assert.Equal(count, Directory.GetFiles(Path.Combine(servers.Store, Servers.Lucene, "documents")).Length);
            Assert.Equal(sealedXml, File.ReadAllText(servers.StoreFile(Servers.Lucene, guid.ToString(), "xml")));
        }
    }

    /// <summary>
    /// CFDStamp in-process, as StampServiceDocStyle goes on after a valid token: CallAsyncServices.PreIssue*_1_3,
    /// then, when the document is Capturado (Initialized), Issue*_1_3. It runs in an application domain of its own,
    /// whose configuration names the configuration service of the fixture's SaciServer (a port known only at run time).
    /// </summary>
    public class BehindTheCheck : MarshalByRefObject
    {
        /// <summary>
        /// The domain, its proxy and the endpoint it was set up for are static, so they are shared
        /// across tests and kept until a fixture with another endpoint asks.
        /// </summary>
        static BehindTheCheck current;
        static AppDomain domain;
        static string endPoint;

        public static BehindTheCheck For(Servers servers)
        {
            // A new endpoint rebuilds everything: the old domain is unloaded and a configuration
            // file naming the configuration service at that endpoint is written to the store.
            if (endPoint != servers.EndPoint)
            {
                if (domain != null) AppDomain.Unload(domain);
                string config = Path.Combine(servers.Store, "BehindTheCheck.config");
                File.WriteAllText(config, "<configuration><system.serviceModel><client><endpoint address=\"" + servers.EndPoint +
                    "configuration\" binding=\"basicHttpBinding\" contract=\"ConfigurationServices.IConfiguration\" /></client></system.serviceModel></configuration>");
                // The new domain shares the test binaries' base directory but reads this
                // configuration file, so the WCF clients made inside it reach the fixture's
                // server.
                domain = AppDomain.CreateDomain("BehindTheCheck", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
                // CreateInstanceAndUnwrap gives a proxy, and calls on it run in the new domain.
                current = (BehindTheCheck)domain.CreateInstanceAndUnwrap(typeof(BehindTheCheck).Assembly.FullName, typeof(BehindTheCheck).FullName);
                // Static fields are per application domain, so the store folder must be set again
                // inside the new domain before anything there uses DigitalStorage.
                current.SetStore(servers.Store);
                endPoint = servers.EndPoint;
            }
            return current;
        }

        /// <summary>
        /// A null lease keeps the remoted object alive for as long as its domain lives, so the
        /// cached proxy does not expire between tests.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public void SetStore(string folder) => DigitalStorage.Store.Folder = folder;

        /// <summary>
        /// The stored status term is compared as text with the numeric value of Capturado, inside
        /// the new domain and against the folder set by SetStore.
        /// </summary>
        static bool Capturado(string company, Guid guid)
            => DigitalStorage.Store.Get(company, guid.ToString(), "status") == ((int)MetadataEstatus.Capturado).ToString();

        public void PreIssueAndIssue(string kind, string company, string guidDocument, string xml, string password)
        {
            // The document is deserialized inside the new domain, so only strings cross the domain
            // boundary.
            object document = Serializer.DeserializeObject(xml, AccountingTests.Kinds[kind].Model);
            var call = new CallAsyncServices(SaciEntities.Sessions.Type.Desktop);
            // Every call uses a control tag that names the company as GuidDSL and fixes the time
            // zone offset at -6.
            var controlTag = new ControlTagSaci { GuidDSL = company, Rfc = Servers.Rfc, timeZone = new SaciEntities.Etc.TimeZone { offset = -6 } };
            var additional = new AdditionalAccounting();
            Guid guid = new Guid(guidDocument), certificate = new Guid(Servers.Certificate);
            switch (kind)
            {
                case "polizas":
                    // Issue runs only when pre-issue left the document Capturado; otherwise the
                    // status that pre-issue recorded stays as it is and no seal is made here.
                    call.PreIssueAccounting_1_3(company, guid, (PolizasSACI_1_3)document, controlTag, additional);
                    if (Capturado(company, guid)) call.IssueAccounting_1_3(company, certificate, guid, (PolizasSACI_1_3)document, controlTag, password, false, additional);
                    break;
                case "balanza":
                    call.PreIssueBriefAccounting_1_3(company, guid, (BalanzaSACI_1_3)document, controlTag, additional);
                    if (Capturado(company, guid)) call.IssueBriefAccounting_1_3(company, certificate, guid, (BalanzaSACI_1_3)document, controlTag, password, false, additional);
                    break;
                case "catalogo":
                    call.PreIssueAccountingCatalog_1_3(company, guid, (CatalogoSACI_1_3)document, controlTag, additional);
                    if (Capturado(company, guid)) call.IssueAccountingCatalog_1_3(company, certificate, guid, (CatalogoSACI_1_3)document, controlTag, password, false, additional);
                    break;
                case "auxctas":
                    call.PreIssueAuxiliarCtas_1_3(company, guid, (AuxiliarCtasSACI_1_3)document, controlTag, additional);
                    if (Capturado(company, guid)) call.IssueAuxiliarCtas_1_3(company, certificate, guid, (AuxiliarCtasSACI_1_3)document, controlTag, password, false, additional);
                    break;
                default:
                    call.PreIssueAuxiliarFolios_1_3(company, guid, (RepAuxFolSACI_1_3)document, controlTag, additional);
                    if (Capturado(company, guid)) call.IssueAuxiliarFolios_1_3(company, certificate, guid, (RepAuxFolSACI_1_3)document, controlTag, password, false, additional);
                    break;
            }
        }
    }
}
