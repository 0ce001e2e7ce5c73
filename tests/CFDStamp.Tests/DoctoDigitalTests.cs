/*
 * Each test signs in as a desktop client and uploads an example document with
 * SendDoctoDigitalStream. It then calls StampingDoctoDigital with the returned stream id and
 * checks the stored document's terms and the rows of TblQueueDesktop.sdf, read directly with
 * SQLite. Failing calls must surface as FaultException and leave the queue's row count unchanged.
 * The fixture is shared within the class, so the queue counts start from whatever earlier tests
 * left.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DSLCommon;
using Mono.Data.Sqlite;
using Xunit;

namespace CFDStamp.Tests
{
    /// <summary>
    /// Digital documents as a client sends them: the content streamed up, then sealed and queued for
    /// the PSRDD in the queue database (TblQueue&lt;application&gt;.sdf in the store's folder), its state
    /// asked for and its row removed.
    /// </summary>
    public class DoctoDigitalTests : IClassFixture<Servers>
    {
        readonly Servers servers;
        readonly IStampServiceDocStyle docStyle;

        public DoctoDigitalTests(Servers servers)
        {
            this.servers = servers;
            docStyle = servers.Client<IStampServiceDocStyle>("StampServiceDocStyle");
        }

        /// <summary>
        /// A caller-supplied stream id skips the upload; the stored file name sent is
        /// "DoctoDigital_DPIVA.xml" whichever example file is read.
        /// </summary>
        string Send(string session, string password = Servers.Password, bool demo = false, string stream = null, string guid = "", string[][] extraData = null, string file = "DoctoDigital_DPIVA.xml")
        {
            string content = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "documents", file));
            stream = stream ?? docStyle.SendDoctoDigitalStream(new MemoryStream(Encoding.UTF8.GetBytes(content)));
            return docStyle.StampingDoctoDigital(session, Servers.Rfc, Servers.Certificate, password, guid, stream, demo, MetadataType.DPIVA, MetadataEstatus.Queueing, "prueba", "", "DoctoDigital_DPIVA.xml", extraData);
        }

        /// <summary>The queue rows' hashes of the document (all rows without one).</summary>
        string[] Queued(string guid = null)
        {
            // The Desktop file name matches the sessions these tests open.
            string file = Path.Combine(servers.Store, "TblQueueDesktop.sdf");
            // Before anything is queued the database file may not exist, which counts as an empty
            // queue.
            if (!File.Exists(file)) return new string[0];
            using (var connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                // When guid is null, "@id is null" is true for every row, so all hashes are
                // returned; this is how the tests count the whole queue.
                var command = new SqliteCommand("select HashDocto from ds_TblQueue where IdDocAPP = @id or @id is null", connection);
                command.Parameters.AddWithValue("@id", guid);
                // TakeWhile advances the reader once per index and stops at the first false Read,
                // giving one hash per row.
                using (var reader = command.ExecuteReader())
                    return Enumerable.Range(0, int.MaxValue).TakeWhile(i => reader.Read()).Select(i => reader.GetString(0)).ToArray();
            }
        }

        string Term(string guid, string name) => servers.Term(Servers.Lucene, guid, name);

        [Fact]
        public void A_digital_document_is_sealed_queued_reported_and_removed()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            string guid = Send(session);
            // Exactly one row for this document, carrying the same hash as the stored document.
            Assert.Equal(new[] { Term(guid, "hash") }, Queued(guid));
            Assert.Equal("2", Term(guid, "status"));
            Assert.False(string.IsNullOrEmpty(Term(guid, "firma")));

            string unknown = Guid.NewGuid().ToString();
            var states = docStyle.GetDoctoDigitalStatusList(session, Servers.Rfc, new[] { guid, unknown }.Select(g => new DoctoDigitalStatusParameters { DocumentGuid = g }).ToList());
            Assert.Equal((int)MetadataEstatus.Issued, states[0].DocumentStatus);
            Assert.Equal("", states[0].ErrorCode);
            // A guid the store never saw is answered with error code "00000", not with an
            // exception.
            Assert.Equal("00000", states[1].ErrorCode);

            // Status 1 for the single removed guid, after which its row must be gone.
            Assert.Equal(1, docStyle.RemoveDocQueue(session, new[] { guid }).Single().Status);
            Assert.Empty(Queued(guid));
        }

        [Fact]
        public void The_demo_stamp_stamps_without_queueing()
        {
            string guid = Send(servers.Login(SaciEntities.Sessions.Type.Desktop), demo: true);
            Assert.Equal("3", Term(guid, "status"));
            Assert.Contains("00000000-0000-0000-0000-000000000000", Term(guid, "MetadataApp.DocumentoSat"));
            Assert.Empty(Queued(guid));
        }

        [Fact]
        public void A_wrong_password_or_an_unknown_stream_queues_nothing()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            // The count is taken first because earlier tests may have left rows in the shared
            // queue.
            int queued = Queued().Length;
            Assert.Throws<System.ServiceModel.FaultException>(() => Send(session, "wrong"));
            string unknown = Guid.NewGuid().ToString();
            // The unknown stream id must be named in the fault message.
            Assert.Contains(unknown, Assert.Throws<System.ServiceModel.FaultException>(() => Send(session, stream: unknown)).Message);
            Assert.Equal(queued, Queued().Length);
        }

        [Fact]
        public void A_priority_the_queue_cannot_keep_is_a_fault_and_queues_nothing()
        {
            int queued = Queued().Length;
            // "alta" is given as the Priority in extraData; the call must fault before any row is
            // written.
            Assert.Throws<System.ServiceModel.FaultException>(() => Send(servers.Login(SaciEntities.Sessions.Type.Desktop), extraData: new[] { new[] { "Priority", "alta" } }));
            Assert.Equal(queued, Queued().Length);
        }

        [Fact]
        public void An_issued_document_sent_again_is_not_sealed_again()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            // Two documents of a content of their own: the first, sent again, is found as the second.
            string file = "DoctoDigital_DPIVA_representante.xml", first = Send(session, file: file), second = Send(session, file: file);
            // A wrong password would make sealing fail, as in the wrong-password test, so getting
            // a guid back proves no new seal was made.
            Assert.Equal(second, Send(session, "wrong", guid: first, file: file));
            Assert.Equal("2", Term(second, "status"));
        }

        [Fact]
        public void StampingDoctoDigital_1_0_answers_a_failure_as_a_fault()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            string unknown = Guid.NewGuid().ToString();
            // The older operation must raise a FaultException that names the unknown stream,
            // rather than return an error value.
            Assert.Contains(unknown, Assert.Throws<System.ServiceModel.FaultException>(() => docStyle.StampingDoctoDigital_1_0(session, Servers.Certificate, Servers.Password, "", unknown,
                false, new AdditionalAccounting(), MetadataType.DPIVA, MetadataEstatus.Issued)).Message);
        }
    }
}
