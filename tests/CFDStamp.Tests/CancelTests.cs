/*
 * Each test signs in, stamps an example document and waits for its UUID, then sends
 * CancelStampingDocument with the parameter list that Cancel builds. It then checks what reaches
 * the store and the PAC's stamped.json record. A plain cancellation answers with an
 * acknowledgement id, and the test polls that stored document with Servers.Wait until its status
 * term reaches "4". Consultation service types and the ElectronicBill type instead answer XML
 * inside the reply, which Xml reads. The Lucene and SQL companies keep the invoice's cancelled
 * mark in different terms. All tests in the class share one Servers fixture, so the store keeps
 * growing from test to test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using DSLCommon;
using Xunit;

namespace CFDStamp.Tests
{
    /// <summary>
    /// CancelStampingDocument and SeguimientoCancelacionRetencion as a client calls them, on documents
    /// stamped first: the request is signed with the company's certificate and answered by the PAC
    /// stand-in from its record of what it stamped.
    /// </summary>
    public class CancelTests : IClassFixture<Servers>
    {
        readonly Servers servers;
        /// <summary>
        /// Client channel to the document-style endpoint, built once per test class and reused by
        /// Cancel and the follow-up calls.
        /// </summary>
        readonly IStampServiceDocStyle docStyle;

        public CancelTests(Servers servers)
        {
            this.servers = servers;
            docStyle = servers.Client<IStampServiceDocStyle>("StampServiceDocStyle");
        }

        /// <summary>Stamps an example document and answers its UUID once the queue has stamped it.</summary>
        string Stamp(string session, string company, string file, string type) => servers.Wait(company, Servers.Id(servers.Stamp(session, file, type)), "uuid");

        /// <summary>CancelStampingDocument of the UUID (folio of CFDI 4.0 rules, reason 02) with the document type and, if any, the service type.</summary>
        string Cancel(string session, string uuid, string type, string password = Servers.Password, string serviceType = "", string xml = "")
        {
            // The folio travels as the serialized Folio XML inside a parameter value, so
            // Servers.Parameters escapes it again as an attribute.
            string folio = Serializer.SerializeObject(new DSLCommon.PAC40.Folio { UUID = uuid, Motivo = "02" });
            // Each triple is type, key, value; the empty defaults of serviceType and xml still
            // send those parameters, only with empty values.
            return docStyle.CancelStampingDocument(Servers.Parameters(new[] { "session", "id", session }, new[] { "document", "type", type }, new[] { "service", "type", serviceType },
                new[] { "document", "rfc", Servers.Rfc }, new[] { "document", "xml", xml }, new[] { "certificate", "id", Servers.Certificate }, new[] { "certificate", "rfc", Servers.Rfc },
                new[] { "certificate", "password", password }, new[] { "folio", "UUID", folio }, new[] { "licensing", "token", "token" }));
        }

        /// <summary>
        /// The reply's xml parameter holds XML escaped inside an attribute, so the captured Value
        /// is HTML-decoded back into markup; with no such parameter the result is an empty string.
        /// </summary>
        static string Xml(string answer) => WebUtility.HtmlDecode(Regex.Match(answer, "Key=\"xml\" Value=\"([^\"]*)\"").Groups[1].Value);

        /// <summary>
        /// Finds the stored document whose terms contain the UUID and keeps its file name without
        /// ".json", which is the document guid that Wait and Term expect; it throws if no file has
        /// the UUID yet.
        /// </summary>
        string DocumentOf(string company, string uuid) => Directory.GetFiles(Path.Combine(servers.Store, company, "documents"), "*.json")
            .First(f => File.ReadAllText(f).Contains(uuid)).Split('/').Last().Replace(".json", "");

        [Theory]
        [InlineData(Servers.Lucene)]
        [InlineData(Servers.Sql)]
        public void A_stamped_invoice_is_cancelled_its_acknowledgement_stored_and_the_invoice_marked(string company)
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop, company);
            string uuid = Stamp(session, company, "factura.xml", "Factura"), invoice = DocumentOf(company, uuid);
            string acuse = Servers.Id(Cancel(session, uuid, "Factura"));

            // Wait gives up after 30 s and returns the term as it stands then, so a stuck
            // cancellation fails here instead of hanging.
            Assert.Equal("4", servers.Wait(company, acuse, "status", "4"));
            // The acknowledgement's XML body keeps the PAC's per-folio status.
            Assert.Contains("<EstatusUUID>201</EstatusUUID>", File.ReadAllText(servers.StoreFile(company, acuse, "xml")));
            // On the SQL company the acknowledgement is marked before the invoice, so the invoice is waited for too.
            string cancelled = company == Servers.Lucene ? "\"Cancelado\"" : "4";
            // On Lucene the DocumentoSat term is compared with its JSON quotes ("\"Cancelado\"");
            // on SQL the invoice's status term must reach "4".
            Assert.Equal(cancelled, servers.Wait(company, invoice, company == Servers.Lucene ? "MetadataApp.DocumentoSat" : "status", cancelled));
            Assert.Contains(acuse, servers.Wait(company, invoice, "DocumentReferences"));
            // The pattern allows no '}' between the UUID and Estado, so both must sit in the same
            // JSON object of the PAC record.
            Assert.Matches("\"UUID\": \"" + uuid + "\"[^}]*\"Estado\": \"Cancelado\"", servers.PacRecord(Servers.AdminPAQOffset));
        }

        [Fact]
        public void The_state_of_a_stamped_invoice_is_asked_of_the_PAC_and_a_cancelled_one_marked()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            // The consultation request names the issuer RFC and the UUID; it is sent as the
            // document xml parameter.
            string uuid = Stamp(session, Servers.Lucene, "factura.xml", "Factura"), query = "<Consulta><re>" + Servers.Rfc + "</re><id>" + uuid + "</id></Consulta>";
            // With this service type the answer comes back at once in the reply's xml parameter,
            // and no acknowledgement document is waited for.
            string state = Xml(Cancel(session, uuid, "Factura", serviceType: "CFDI_3_3_CANCELACION_CONSULTA_CFDI", xml: query));
            Assert.Contains("<a:Estado>Vigente</a:Estado>", state);
            Assert.Contains("Cancelable sin aceptación", state);

            Assert.Equal("4", servers.Wait(Servers.Lucene, Servers.Id(Cancel(session, uuid, "Factura")), "status", "4"));
            // The same consultation, asked after the cancellation, must now report the changed
            // state, which proves the PAC record was updated.
            Assert.Contains("<a:Estado>Cancelado</a:Estado>", Xml(Cancel(session, uuid, "Factura", serviceType: "CFDI_3_3_CANCELACION_CONSULTA_CFDI", xml: query)));
        }

        [Fact]
        public void A_cancelled_withholding_is_followed_at_the_PAC()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop, Servers.Sql);
            string uuid = Stamp(session, Servers.Sql, "retenciones.xml", "Retencion33"), withholding = DocumentOf(Servers.Sql, uuid);
            Assert.Equal("4", servers.Wait(Servers.Sql, Servers.Id(Cancel(session, uuid, "Retencion33")), "status", "4"));
            Assert.Equal("4", servers.Wait(Servers.Sql, withholding, "status", "4"));

            // The follow-up is made from a session of the CancelRetencionesPage type, apart from
            // the desktop session that cancelled.
            string follower = servers.Login(SaciEntities.Sessions.Type.CancelRetencionesPage, Servers.Sql);
            var followed = docStyle.SeguimientoCancelacionRetencion(Servers.Rfc, uuid, follower);
            Assert.Equal(uuid, followed.Acuse.Folios.Single().UUID);
            Assert.Equal("201", followed.Acuse.Folios.Single().EstatusUUID);
            // Asking a second time must give the same 201, so following does not change the stored
            // answer.
            Assert.Equal("201", docStyle.SeguimientoCancelacionRetencion(Servers.Rfc, uuid, follower).Acuse.Folios.Single().EstatusUUID);
        }

        [Fact]
        public void A_UUID_the_PAC_never_stamped_is_answered_205_and_one_already_cancelled_202()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            // A fresh upper-case GUID that no test stamped, so the PAC has no record of it.
            string unknown = Guid.NewGuid().ToString().ToUpperInvariant();
            string acuse = Servers.Id(Cancel(session, unknown, "Factura"));
            Assert.Equal("4", servers.Wait(Servers.Lucene, acuse, "status", "4"));
            Assert.Contains("<EstatusUUID>205</EstatusUUID>", File.ReadAllText(servers.StoreFile(Servers.Lucene, acuse, "xml")));

            string uuid = Stamp(session, Servers.Lucene, "factura.xml", "Factura");
            Assert.Equal("4", servers.Wait(Servers.Lucene, Servers.Id(Cancel(session, uuid, "Factura")), "status", "4"));
            // The direct branch (an electronic bill) answers the acknowledgement itself.
            Assert.Contains("<EstatusUUID>202</EstatusUUID>", Xml(Cancel(session, uuid, "ElectronicBill")));
        }

        [Fact]
        public void A_wrong_certificate_password_is_stored_as_the_cancellation_error()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            string uuid = Stamp(session, Servers.Lucene, "factura.xml", "Factura");
            // The fourth positional argument is the certificate password, so signing the request
            // fails.
            string acuse = Servers.Id(Cancel(session, uuid, "Factura", "wrong"));
            Assert.Equal("12001", servers.Wait(Servers.Lucene, acuse, "errorStatus"));
            // The record is cut at the UUID so that the first Estado after it belongs to this
            // invoice and not to earlier ones in the shared record.
            Assert.Contains("\"Estado\": \"Vigente\"", servers.PacRecord(Servers.AdminPAQOffset).Substring(servers.PacRecord(Servers.AdminPAQOffset).IndexOf(uuid)));
        }

        [Theory]
        [InlineData("CFDI_3_3_CANCELACION_OBTENER_PETICIONES_PENDIENTES", "<ObtenerPeticionesPendientes RfcReceptor=\"XAXX010101000\" />", "CodEstatus=\"1101\"")]
        [InlineData("CFDI_3_3_CANCELACION_PROCESAR_RESPUESTA", "<SolicitudAceptacionRechazo RfcReceptor=\"" + Servers.Rfc + "\"><Folios><UUID>@</UUID><Respuesta>Aceptacion</Respuesta></Folios></SolicitudAceptacionRechazo>", "<EstatusUUID>1001</EstatusUUID>")]
        [InlineData("CFDI_3_3_CANCELACION_PROCESAR_RESPUESTA", "<?xml version=\"1.0\" encoding=\"utf-8\"?><SolicitudAceptacionRechazo RfcReceptor=\"" + Servers.Rfc + "\"><Folios><UUID>@</UUID><Respuesta>Aceptacion</Respuesta></Folios></SolicitudAceptacionRechazo>", "<EstatusUUID>1001</EstatusUUID>")]
        [InlineData("CFDI_3_3_CANCELACION_CFDI_RELACIONADO", "<PeticionConsultaRelacionados RfcEmisor=\"" + Servers.Rfc + "\" Uuid=\"@\" />", "Clave: 2001")]
        public void Each_service_type_is_answered_from_the_PAC_record(string serviceType, string request, string expected)
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop);
            string uuid = Stamp(session, Servers.Lucene, "factura.xml", "Factura");
            // Each request carries "@" where the UUID goes, because the UUID exists only after
            // stamping.
            Assert.Contains(expected, Xml(Cancel(session, uuid, "Factura", serviceType: serviceType, xml: request.Replace("@", uuid))));
        }

        [Fact]
        public void An_accepted_request_on_the_SQL_company_is_referenced_on_the_invoice()
        {
            string session = servers.Login(SaciEntities.Sessions.Type.Desktop, Servers.Sql);
            string uuid = Stamp(session, Servers.Sql, "factura.xml", "Factura"), invoice = DocumentOf(Servers.Sql, uuid);
            Cancel(session, uuid, "Factura", serviceType: "CFDI_3_3_CANCELACION_PROCESAR_RESPUESTA",
                xml: "<SolicitudAceptacionRechazo RfcReceptor=\"" + Servers.Rfc + "\"><Folios><UUID>" + uuid + "</UUID><Respuesta>Aceptacion</Respuesta></Folios></SolicitudAceptacionRechazo>");
            // Term is read without Wait, so the reference must already be stored when the Cancel
            // call returns.
            Assert.Contains("Acuse Aceptacion-Rechazo", servers.Term(Servers.Sql, invoice, "DocumentReferences"));
        }
    }
}
