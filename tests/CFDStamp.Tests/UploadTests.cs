/*
 * Sends example CFDI files to StampService as a client would: as a load file queued by
 * SetDocumentsIssued, as a binary-serialized stream, or as a single document. The load tests poll
 * the queue's progress and then read the per-document results and the stored JSON. LoadIssued and
 * Finished carry the sequence these tests share: write the load file, queue it, poll until the
 * queue stops working, then collect the results. The remaining tests call the validation
 * operations directly on base64 XML and check which numbered checks pass or fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Threading;
using CFDStamp.Implement.Validation;
using CFDStamp.Utilities;
using Xunit;

namespace CFDStamp.Tests
{
    /// <summary>
    /// Loads of XML documents into the store through the queue (SetDocuments*), and the validation
    /// of received and issued CFDI, with stamped example documents (002_CFDStamp/example/upload).
    /// </summary>
    public class UploadTests : IClassFixture<Servers>
    {
        readonly Servers servers;
        readonly IStampService stamp;

        public UploadTests(Servers servers)
        {
            this.servers = servers;
            stamp = servers.Client<IStampService>("StampService");
        }

        /// <summary>
        /// This helper hides System.IO.File inside the class, which is why file access elsewhere is
        /// written out as System.IO.File.
        /// </summary>
        static string File(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "upload", name);

        /// <summary>
        /// The validation operations take the XML as base64 of its UTF-8 bytes.
        /// </summary>
        static string Base64(string xml) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xml));

        /// <summary>Writes the load file as a client does, sends it as issued documents and waits for the end of its progress.</summary>
        List<ValidationDocument> LoadIssued(string session, out QueueProgress progress, params string[] files)
        {
            // The load file goes in the store folder under a fresh guid name and holds a
            // BinaryFormatter list of UploadDocument with each file's name and bytes.
            string load = Path.Combine(servers.Store, Guid.NewGuid() + ".load");
            using (FileStream stream = System.IO.File.Create(load))
                new BinaryFormatter().Serialize(stream, files.Select(f => new UploadDocument { FileName = f, Document = System.IO.File.ReadAllBytes(File(f)) }).ToList());
            string queue = stamp.SetDocumentsIssued(session, load);
            progress = Finished(session, queue);
            return stamp.SetDocuments_out(queue);
        }

        /// <summary>The progress of a queued load once it is no longer working, or after 60 s.</summary>
        QueueProgress Finished(string session, string queue)
        {
            QueueProgress progress = null;
            // Polls every 100 ms. On timeout the last progress is returned, which may still be
            // Working or null, so callers that assert Finished fail instead of hanging.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 60 && (progress == null || progress.Status == StatusQueue.Working); Thread.Sleep(100))
                progress = stamp.GetProgressSetDocuments(session, queue);
            return progress;
        }

        [Fact]
        public void A_load_of_two_documents_is_stored_and_its_progress_reaches_the_end()
        {
            var documents = LoadIssued(servers.Login(SaciEntities.Sessions.Type.Desktop), out QueueProgress progress, "factura.xml", "nomina.xml");
            Assert.Equal(StatusQueue.Finished, progress.Status);
            Assert.Equal(100, progress.Percentage);
            Assert.Equal(new[] { "factura.xml", "nomina.xml" }, documents.Select(d => d.FileName));
            Assert.All(documents, d => Assert.True(d.Result.IsValid));
            // Each stored document's JSON must contain the UUID that the regex takes from the
            // stamp in its source file.
            Assert.All(documents, d => Assert.Contains(Regex.Match(System.IO.File.ReadAllText(File(d.FileName)), "UUID=\"([^\"]+)\"").Groups[1].Value,
                System.IO.File.ReadAllText(servers.StoreFile(Servers.Lucene, d.GuidDocument, "json"))));
        }

        [Fact]
        public void A_streamed_load_with_its_charging_data_is_stored()
        {
            // notValidate and the Generado status are set on the load itself, while the charging
            // data travels with each document as MetadataChargingProcess.
            var load = new UploadDocumentMetadataStreaming
            {
                guidSession = servers.Login(SaciEntities.Sessions.Type.Desktop, Servers.Sql),
                metadataStatus = DSLCommon.MetadataEstatus.Generado,
                notValidate = true,
                uploadDocuments = new List<UploadDocumentMetadata> { new UploadDocumentMetadata {
                    FileName = "retenciones.xml", Document = System.IO.File.ReadAllBytes(File("retenciones.xml")), MetaData = new MetadataChargingProcess { Referencia = "carga-7" } } }
            };
            var content = new MemoryStream();
            new BinaryFormatter().Serialize(content, load);
            // The position is reset to 0 so that the service reads the serialized load from its
            // start.
            content.Position = 0;
            string queue = stamp.SetDocumentsMetadataStreaming(content);
            Assert.Equal(StatusQueue.Finished, Finished(load.guidSession, queue).Status);
            string uuid = Regex.Match(System.IO.File.ReadAllText(File("retenciones.xml")), "UUID=\"([^\"]+)\"").Groups[1].Value;
            // The stored document's guid is not returned, so every JSON file of the SQL company is
            // searched for one that holds both the uuid and the reference.
            Assert.Contains(Directory.GetFiles(Path.Combine(servers.Store, Servers.Sql, "documents"), "*.json").Select(System.IO.File.ReadAllText),
                terms => terms.Contains(uuid) && terms.Contains("carga-7"));
        }

        [Fact]
        public void A_document_stored_at_once_with_its_charging_data_leaves_the_company_free_for_the_next_load()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop, Servers.Sql);
            var document = new UploadDocument { FileName = "factura_alterada.xml", Document = System.IO.File.ReadAllBytes(File("factura_alterada.xml")) };
            // factura_alterada.xml fails check 2.8 in the validation tests. Here it is stored at
            // once, answering a single result, and the issued load that follows must still reach
            // Finished.
            Assert.Single(stamp.SetDocument_XML_SetMetadataChargingProcess(session, document, new MetadataChargingProcess { Referencia = "carga-8" }));
            LoadIssued(session, out QueueProgress progress, "nomina.xml");
            Assert.Equal(StatusQueue.Finished, progress.Status);
        }

        [Fact]
        public void The_stored_validation_of_a_loaded_document_is_read_back()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop, Servers.Sql);
            // Single also asserts that the load answered exactly one document.
            string guid = LoadIssued(session, out _, "factura.xml").Single().GuidDocument;
            Assert.True(stamp.HasValidationDocument(session, guid));
            ValidationResult stored = stamp.GetValidationDocument(session, guid).Result;
            Assert.True(stored.IsValid);
            Assert.Contains(stored.ValidationItemResult, i => i.codeValidation == "4.4" && i.validationResult == TypeValidationResult.OK);
        }

        [Fact]
        public void A_document_twice_in_a_load_is_stored_once()
        {
            // With the same file twice in one load, the first result is stored. The second is
            // flagged as duplicated, points to the first one's guid through DuplicatedGuid, and
            // gets no JSON file of its own.
            var documents = LoadIssued(servers.Login(SaciEntities.Sessions.Type.Desktop), out _, "retenciones.xml", "retenciones.xml");
            Assert.False(documents[0].Result.IsDuplicated);
            Assert.True(documents[1].Result.IsDuplicated);
            Assert.Equal(documents[0].GuidDocument, documents[1].Result.DuplicatedGuid);
            Assert.False(System.IO.File.Exists(servers.StoreFile(Servers.Lucene, documents[1].GuidDocument, "json")));
        }

        [Theory]
        [InlineData(false, "XAXX010101000")]
        [InlineData(true, "EJE010203AB4")]
        public void A_stamped_CFDI_is_valid_for_its_receiver_and_its_issuer(bool issued, string rfc)
        {
            string xml = Base64(System.IO.File.ReadAllText(File("factura.xml")));
            ValidationResult result = issued ? stamp.ValidateReceptionComprobanteIssued(xml, rfc) : stamp.ValidateReceptionComprobante(xml, rfc);
            Assert.True(result.IsValid);
            // Each check code appears once and in this order; only the last check differs, 6.1
            // when validating as issuer and 5.1 as receiver.
            Assert.Equal(new[] { "1.1", "1.2", "1.3", "1.4", "2.1", "2.2", "2.3", "2.4", "2.8", "2.9", "3.1", "4.1", "4.2", "4.3", "4.4", issued ? "6.1" : "5.1" },
                result.ValidationItemResult.Select(i => i.codeValidation));
        }

        [Theory]
        [InlineData("factura_alterada.xml", "", "XAXX010101000", "2.8")]
        [InlineData("factura.xml", "", "AAA010101AAA", "5.1")]
        [InlineData("factura.xml", "<(\\w+:)?Complemento>.*</(\\w+:)?Complemento>", "XAXX010101000", "4.1")]
        [InlineData("factura.xml", "<(\\w+:)?Emisor [^>]*/>", "XAXX010101000", "1.2")]
        public void A_broken_CFDI_is_not_valid_and_tells_the_check(string file, string remove, string rfc, string code)
        {
            // An empty pattern becomes (?!), which never matches and leaves the file unchanged.
            // Singleline lets .* span lines, so a whole Complemento element is removed. Each case
            // must fail exactly one check; for example, removing the self-closing Emisor element
            // fails only 1.2.
            string xml = Regex.Replace(System.IO.File.ReadAllText(File(file)), remove == "" ? "(?!)" : remove, "", RegexOptions.Singleline);
            ValidationResult result = stamp.ValidateReceptionComprobante(Base64(xml), rfc);
            Assert.False(result.IsValid);
            Assert.Equal(new[] { code }, result.ValidationItemResult.Where(i => i.validationResult == TypeValidationResult.Error).Select(i => i.codeValidation));
        }

        [Fact]
        public void A_UTF8_CFDI_with_a_currency_sign_and_typographic_quotes_is_valid()
        {
            // The comment is inserted right after the XML declaration, outside every element, so
            // the non-ASCII characters only exercise the UTF-8 base64 encoding.
            string xml = System.IO.File.ReadAllText(File("factura.xml")).Replace("?>", "?><!-- Total en € “neto” -->");
            Assert.True(stamp.ValidateReceptionComprobante(Base64(xml), "XAXX010101000").IsValid);
        }

        [Fact]
        public void Without_validation_only_the_header_is_read()
        {
            // Even for the altered document and an unrelated RFC, the issuer RFC, serial and
            // number are read and no check is run.
            ValidationResult result = stamp.ValidateReceptionComprobanteWithoutValidation(Base64(System.IO.File.ReadAllText(File("factura_alterada.xml"))), "AAA010101AAA");
            Assert.Equal(new[] { "EJE010203AB4", "A", "1" }, new[] { result.RFCIssuer, result.Serial, result.Number });
            Assert.Empty(result.ValidationItemResult);
        }
    }
}
