// Calls the hosted CFDStamp services as a client does: signs in at the security service, puts the
// company (setting "Company", or a company guid given before the command) and its RFC ("Rfc") in
// the session, then runs one command. Without a command it asks StampServiceDocStyle for the
// PAC's date and time (GetCurrenPactDateTime and GetCurrenPactDateTimeRetenciones).
// Usage: CFDStampExample.exe <SaciEndPoint> <user> <password> [<application type>] [<company guid>] [<command> <arguments>...]
// Accounting 1.3: polizas|balanza|catalogo|auxctas|auxfolios <xml> [<certificate guid> <password>].
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using CFDStamp;
using DSLCommon;
using DSLCommon.CFDI;
using SaciEntities.Sessions;
using SaciEntities.Sessions.Etc;
using SaciReferences.SecurityService;
using SaciReferences.SessionsServices;

namespace CFDStampExample
{
    /// <summary>
    /// Runs one command per start against the hosted services. Every command reuses the session
    /// that Main opens, and the settings Certificate, Password, Rfc and Company come from the
    /// application configuration.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The parameters of StampDocument for a new document of that type and XML, dated now, sealed
        /// with the certificate and password of the settings "Certificate" and "Password".
        /// </summary>
        static string StampParameters(string session, string xml, string type)
        {
            // Set one minute before the local clock without an offset; at 10:30:15 local time the
            // document gets 10:29:15.
            string now = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ss");
            // Each attribute written as Fecha="..." or FechaExp="..." gets that date, whatever its
            // previous value.
            xml = System.Text.RegularExpressions.Regex.Replace(xml, "(Fecha|FechaExp)=\"[^\"]*\"", "$1=\"" + now + "\"");
            var parameters = new DSLCommon.DocumentParameters { Version = "1.0" };
            // Each triple is the type, key and value of one Parameter, added in this order to the
            // serialized DocumentParameters.
            foreach (var item in new[] { new[] { "session", "id", session }, new[] { "document", "id", "" }, new[] { "document", "type", type }, new[] { "document", "xml", xml },
                new[] { "certificate", "id", ConfigurationManager.AppSettings["Certificate"] }, new[] { "certificate", "password", ConfigurationManager.AppSettings["Password"] } })
                parameters.Parameters.Add(new DSLCommon.Parameter { Type = item[0], Key = item[1], Value = item[2] });
            return DSLCommon.Serializer.SerializeObject(parameters);
        }

        /// <summary>
        /// The parameters of CancelStampingDocument for the stamped document (its UUID read with
        /// GetTimbreItems): a cancellation (CFDI 4.0 folio, reason 02) with the settings' certificate,
        /// or, with a service type, the request that service reads in document/xml.
        /// </summary>
        static string CancelParameters(string session, IStampServiceDocStyle docStyle, string guid, string serviceType, string type)
        {
            // GetTimbreItems answers with Key and Value items. The first Key="UUID" supplies the
            // folio; with no match, Groups[1].Value is an empty string.
            string uuid = System.Text.RegularExpressions.Regex.Match(docStyle.GetTimbreItems("<DocumentParameters Version=\"1.0\"><Parameter Type=\"session\" Key=\"id\" Value=\"" + session
                + "\" /><Parameter Type=\"document\" Key=\"id\" Value=\"" + guid + "\" /></DocumentParameters>"), "Key=\"UUID\" Value=\"([^\"]+)\"").Groups[1].Value;
            string rfc = ConfigurationManager.AppSettings["Rfc"];
            // Each known service type gets its own request body built from the Rfc setting and
            // that UUID. Any other service type, including none, sends an empty xml.
            string xml = serviceType == "CFDI_3_3_CANCELACION_CONSULTA_CFDI" ? "<Consulta><re>" + rfc + "</re><id>" + uuid + "</id></Consulta>"
                : serviceType == "CFDI_3_3_CANCELACION_OBTENER_PETICIONES_PENDIENTES" ? "<ObtenerPeticionesPendientes RfcReceptor=\"" + rfc + "\" />"
                : serviceType == "CFDI_3_3_CANCELACION_PROCESAR_RESPUESTA" ? "<SolicitudAceptacionRechazo RfcReceptor=\"" + rfc + "\"><Folios><UUID>" + uuid + "</UUID><Respuesta>Aceptacion</Respuesta></Folios></SolicitudAceptacionRechazo>"
                : serviceType == "CFDI_3_3_CANCELACION_CFDI_RELACIONADO" ? "<PeticionConsultaRelacionados RfcEmisor=\"" + rfc + "\" Uuid=\"" + uuid + "\" />" : "";
            var parameters = new DSLCommon.DocumentParameters { Version = "1.0" };
            // The folio parameter's value is a whole serialized Folio object, nested as text; the
            // licensing token is sent empty.
            foreach (var item in new[] { new[] { "session", "id", session }, new[] { "document", "type", type }, new[] { "service", "type", serviceType },
                new[] { "document", "rfc", rfc }, new[] { "document", "xml", xml }, new[] { "certificate", "id", ConfigurationManager.AppSettings["Certificate"] },
                new[] { "certificate", "rfc", rfc }, new[] { "certificate", "password", ConfigurationManager.AppSettings["Password"] },
                new[] { "folio", "UUID", DSLCommon.Serializer.SerializeObject(new DSLCommon.PAC40.Folio { UUID = uuid, Motivo = "02" }) }, new[] { "licensing", "token", "" } })
                parameters.Parameters.Add(new DSLCommon.Parameter { Type = item[0], Key = item[1], Value = item[2] });
            return DSLCommon.Serializer.SerializeObject(parameters);
        }

        static void Main(string[] args)
        {
            // Normalized to end in one slash so service names can be appended: "base//" and "base"
            // both become "base/".
            string endPoint = args[0].TrimEnd('/') + "/";
            SaciEntities.Sessions.Type appType = SaciEntities.Sessions.Type.Desktop;
            // Arguments 0 to 2 are the end point, user and password; next indexes the first
            // optional argument after them.
            int next = 3;
            // A fourth argument that Enum.TryParse accepts as a Type member (by name or number)
            // becomes the application type and shifts the rest by one. Otherwise it is not
            // consumed.
            if (args.Length > 3 && Enum.TryParse(args[3], out appType))
                next = 4;
            else
                appType = SaciEntities.Sessions.Type.Desktop;
            string company = ConfigurationManager.AppSettings["Company"];
            // Only a value that parses as a Guid is taken as the company, replacing the Company
            // setting; a word such as stamp stays in place as the command.
            if (args.Length > next && Guid.TryParse(args[next], out Guid guid))
                company = args[next++];
            // Without a command, clock runs. Arguments after the command go to a, by position.
            string command = args.Length > next ? args[next] : "clock";
            string[] a = args.Skip(next + 1).ToArray();
            // Raising the received message limit to int.MaxValue keeps large answers from being
            // rejected.
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };

            ISecurityService security = new ChannelFactory<ISecurityService>(binding, endPoint + "sacisecurity").CreateChannel();
            // Login returns the session whose guid every later call passes.
            Session session = security.Login(new Session { user = new User { name = args[1], password = args[2] }, aplication = new Aplication { type = appType } });
            // The company and RFC are stored in the session under the name ObSession, with a fixed
            // time zone of offset -6 and an empty Licenciamiento.
            new ChannelFactory<ISessionServices>(binding, endPoint + "sessions").CreateChannel().SetValueObSession(session, "ObSession", new ObSession
            {
                Guid = session.guid,
                User = args[1],
                ControlTagSaci = new ControlTagSaci { GuidDSL = company, Rfc = ConfigurationManager.AppSettings["Rfc"], timeZone = new SaciEntities.Etc.TimeZone { offset = -6, standardName = "Central Standard Time (Mexico)" }, licenciamiento = new SaciEntities.Etc.Licenciamiento() }
            });

            // Each service is reached at the end point plus its name over the same binding; all
            // three channels are created whatever the command.
            IStampServiceDocStyle docStyle = new ChannelFactory<IStampServiceDocStyle>(binding, endPoint + "StampServiceDocStyle").CreateChannel();
            IStampService stamp = new ChannelFactory<IStampService>(binding, endPoint + "StampService").CreateChannel();
            IRFCVerificationServices rfcServices = new ChannelFactory<IRFCVerificationServices>(binding, endPoint + "RFCVerificationServices").CreateChannel();
            // Arguments are read by position from a, so each command needs as many as it indexes.
            switch (command)
            {
                case "clock":
                    Console.WriteLine("GetCurrenPactDateTime            " + docStyle.GetCurrenPactDateTime(session.guid).ToString("yyyy-MM-dd HH:mm:ss"));
                    Console.WriteLine("GetCurrenPactDateTimeRetenciones " + docStyle.GetCurrenPactDateTimeRetenciones(session.guid).ToString("yyyy-MM-dd HH:mm:ss"));
                    break;
                case "certificate":
                    // Both services are asked. StampServiceDocStyle gets the password as typed;
                    // StampService gets it as Base64 of its default-encoding bytes. The third
                    // argument is optional.
                    Console.WriteLine("StampServiceDocStyle.ValidateCertificatePassword " + docStyle.ValidateCertificatePassword(session.guid, a[0], a[1], a.Length > 2 ? a[2] : ""));
                    Console.WriteLine("StampService.ValidateCertificatePassword         " + stamp.ValidateCertificatePassword(session.guid, a[0], Convert.ToBase64String(Encoding.Default.GetBytes(a[1])), a.Length > 2 ? a[2] : ""));
                    break;
                case "lock":
                    stamp.LockCertificate(session.guid, a[0], bool.Parse(a[1]));
                    Console.WriteLine("LockCertificate " + a[0] + " " + a[1]);
                    break;
                case "fields":
                    // The field names start at a[3], after the three values a[0] to a[2]; the
                    // second call asks only for the field a[3].
                    foreach (var field in stamp.GetDocFieldsUniqueInPeriod(session.guid, a.Skip(3).ToArray(), a[0], a[1], a[2]))
                        Console.WriteLine("GetDocFieldsUniqueInPeriod " + field.Name + " = " + field.Value);
                    Console.WriteLine("GetDocFieldsInPeriod " + a[3] + ": " + string.Join(", ", stamp.GetDocFieldsInPeriod(session.guid, a[3], a[0], a[1], a[2], 0, 100)));
                    break;
                case "exist":
                    Console.WriteLine("DocumentsExist: " + string.Join(", ", stamp.DocumentsExist(session.guid, a.ToList())));
                    break;
                case "updatexml":
                    Console.WriteLine("updateXML " + docStyle.updateXML(a[1], a[3], a[2], a[0], session.guid));
                    break;
                case "additional":
                    // The first argument is a file whose text is sent; the second is passed as
                    // typed.
                    Console.WriteLine(docStyle.AdditionalServices(File.ReadAllText(a[0]), a[1]));
                    break;
                case "captcha":
                    Console.WriteLine(docStyle.GetUrlCaptcha(a[0]));
                    break;
                case "schema":
                    foreach (string message in rfcServices.ValidateXmlSchema(System.IO.File.ReadAllText(a[0]), System.IO.File.ReadAllText(a[1])))
                        Console.WriteLine(message);
                    break;
                case "rfc":
                    // The first argument names a VerificationType member, passed as its int; the
                    // rest are the RFCs to verify.
                    foreach (CFDStamp.DoctoDigital.RFCVerificationResult result in rfcServices.VerificateRFC(a.Skip(1).ToArray(), (int)Enum.Parse(typeof(CFDStamp.DoctoDigital.VerificationType), a[0])))
                        Console.WriteLine(result.RFC + " " + result.Status);
                    break;
                case "repofile":
                    Console.WriteLine(rfcServices.getFileContentByHttps(a[0], a[1]));
                    break;
                case "stamp":
                    // a[0] is the XML file and a[1] the document type passed to StampParameters.
                    Console.WriteLine(docStyle.StampDocument(StampParameters(session.guid, File.ReadAllText(a[0]), a[1])));
                    break;
                case "timbre":
                    var timbre = docStyle.GetTimbre(session.guid, a[0]);
                    // The format "s" prints the stamp date as yyyy-MM-ddTHH:mm:ss.
                    Console.WriteLine("GetTimbre UUID=" + timbre.UUID + " FechaTimbrado=" + timbre.FechaTimbrado.ToString("s") + " NoCertificadoSAT=" + timbre.noCertificadoSAT);
                    Console.WriteLine("SelloSAT=" + timbre.selloSAT);
                    Console.WriteLine("StampService.GetTimbre UUID=" + stamp.GetTimbre(session.guid, a[0]).UUID);
                    break;
                case "items":
                    // This is the same request CancelParameters builds to find the UUID, printed
                    // here in full.
                    Console.WriteLine(docStyle.GetTimbreItems("<DocumentParameters Version=\"1.0\"><Parameter Type=\"session\" Key=\"id\" Value=\"" + session.guid + "\" /><Parameter Type=\"document\" Key=\"id\" Value=\"" + a[0] + "\" /></DocumentParameters>"));
                    break;
                case "original":
                    Console.WriteLine("StampServiceDocStyle " + docStyle.GetOriginalString(session.guid, a[0], DSLCommon.MetadataType.CFDI));
                    // StampService receives the session guid and the company joined by the
                    // character ■ instead of the session alone.
                    Console.WriteLine("StampService (session ■ company) " + stamp.GetOriginalString(session.guid + "■" + company, a[0], DSLCommon.MetadataType.CFDI));
                    Console.WriteLine("timbre " + stamp.GetOriginalString(session.guid, a[0], DSLCommon.MetadataType.timbrefiscaldigital));
                    break;
                case "sello":
                    Console.WriteLine("GetSello " + stamp.GetSello(session.guid, a[0]));
                    break;
                case "issuecfd":
                    var cfd = DSLCommon.Serializer.DeserializeObject<DSLCommon.CFD.Comprobante>(File.ReadAllText(a[0]));
                    // The password comes from a second argument or else the Password setting, and
                    // is sent as Base64 of its default-encoding bytes.
                    Console.WriteLine("Issue " + stamp.Issue(session.guid, ConfigurationManager.AppSettings["Certificate"], Convert.ToBase64String(Encoding.Default.GetBytes(a.Length > 1 ? a[1] : ConfigurationManager.AppSettings["Password"])), "", cfd));
                    break;
                case "docto":
                    string stream;
                    // The file is uploaded as a stream and closed; the text returned is then
                    // passed to StampingDoctoDigital.
                    using (FileStream content = File.OpenRead(a[0]))
                        stream = docStyle.SendDoctoDigitalStream(content);
                    Console.WriteLine("SendDoctoDigitalStream " + stream);
                    // A second argument "demo" sets the demo flag; the document is queued as DPIVA
                    // under the file's name.
                    Console.WriteLine("StampingDoctoDigital " + docStyle.StampingDoctoDigital(session.guid, ConfigurationManager.AppSettings["Rfc"], ConfigurationManager.AppSettings["Certificate"],
                        ConfigurationManager.AppSettings["Password"], "", stream, a.Length > 1 && a[1] == "demo", DSLCommon.MetadataType.DPIVA, DSLCommon.MetadataEstatus.Queueing, "ejemplo", "", Path.GetFileName(a[0]), null));
                    break;
                case "doctostatus":
                    // Every argument is a document guid, and all of them are asked about in one
                    // call.
                    foreach (var status in docStyle.GetDoctoDigitalStatusList(session.guid, ConfigurationManager.AppSettings["Rfc"], a.Select(g => new DoctoDigitalStatusParameters { DocumentGuid = g }).ToList()))
                        Console.WriteLine(status.DocumentGuid + " ProcessStatus=" + status.ProcessStatus + " DocumentStatus=" + status.DocumentStatus + " AcknowledgmentStatus=" + status.AcknowledgmentStatus
                            + " OperationNum=" + status.OperationNum + " ErrorCode=" + status.ErrorCode + " " + status.ErrorDescription);
                    break;
                case "doctoremove":
                    foreach (var removed in docStyle.RemoveDocQueue(session.guid, a))
                        Console.WriteLine("RemoveDocQueue " + removed.DocumentGuid + " Status=" + removed.Status);
                    break;
                case "upload":
                case "uploadissued":
                    // upload and uploadissued share one method, told apart by the last flag.
                    UploadCommands.Upload(stamp, session.guid, a, command == "uploadissued");
                    break;
                case "uploadone":
                    UploadCommands.UploadOne(stamp, session.guid, a[0]);
                    break;
                case "validate":
                    UploadCommands.Validate(stamp, a[0], a[1]);
                    break;
                case "validation":
                    UploadCommands.Validation(stamp, session.guid, a[0]);
                    break;
                case "polizas":
                    // a[1] and a[2] become empty strings when absent, so "polizas p.xml" sends
                    // both empty; the XML file is deserialized into the document type inside the
                    // call.
                    Accounting("StampingAccounting_1_3", () => docStyle.StampingAccounting_1_3(session.guid, a.ElementAtOrDefault(1) ?? "", a.ElementAtOrDefault(2) ?? "", null, Read<PolizasSACI_1_3>(a[0]), false, new AdditionalAccounting(), MetadataEstatus.Issued));
                    break;
                case "balanza":
                    Accounting("StampingBriefAccounting_1_3", () => docStyle.StampingBriefAccounting_1_3(session.guid, a.ElementAtOrDefault(1) ?? "", a.ElementAtOrDefault(2) ?? "", null, Read<BalanzaSACI_1_3>(a[0]), false, new AdditionalAccounting(), MetadataEstatus.Issued));
                    break;
                case "catalogo":
                    Accounting("StampingAccountingCatalog_1_3", () => docStyle.StampingAccountingCatalog_1_3(session.guid, a.ElementAtOrDefault(1) ?? "", a.ElementAtOrDefault(2) ?? "", null, Read<CatalogoSACI_1_3>(a[0]), false, new AdditionalAccounting(), MetadataEstatus.Issued));
                    break;
                case "auxctas":
                    Accounting("StampingAuxiliarCtas_1_3", () => docStyle.StampingAuxiliarCtas_1_3(session.guid, a.ElementAtOrDefault(1) ?? "", a.ElementAtOrDefault(2) ?? "", null, Read<AuxiliarCtasSACI_1_3>(a[0]), false, new AdditionalAccounting(), MetadataEstatus.Issued));
                    break;
                case "auxfolios":
                    Accounting("StampingAuxiliarFolios_1_3", () => docStyle.StampingAuxiliarFolios_1_3(session.guid, a.ElementAtOrDefault(1) ?? "", a.ElementAtOrDefault(2) ?? "", null, Read<RepAuxFolSACI_1_3>(a[0]), false, new AdditionalAccounting(), MetadataEstatus.Issued));
                    break;
                case "cancel":
                    // Cancels the document a[0], with a[1] as the optional service type. A session
                    // opened as CancelRetencionesPage cancels as Retencion33, and any other as
                    // Factura.
                    Console.WriteLine(docStyle.CancelStampingDocument(CancelParameters(session.guid, docStyle, a[0], a.Length > 1 ? a[1] : "",
                        appType == SaciEntities.Sessions.Type.CancelRetencionesPage ? "Retencion33" : "Factura")));
                    break;
                case "seguimiento":
                    // Prints the folios of the acknowledgment, or "sin acuse" when the answer has
                    // none.
                    var acuse = docStyle.SeguimientoCancelacionRetencion(a[0], a[1], session.guid).Acuse;
                    Console.WriteLine("SeguimientoCancelacionRetencion " + (acuse == null ? "sin acuse" : string.Join(", ", acuse.Folios.Select(f => f.UUID + " " + f.EstatusUUID))));
                    break;
                case "liststatus":
                    CFDStamp.Implement.InformationList listStatus = stamp.getStatusMetadataInfo(a[0]);
                    // A null answer is printed as an unknown list name.
                    Console.WriteLine(listStatus == null ? "Unknown list " + a[0] : string.Join(Environment.NewLine,
                        "IndexName           " + listStatus.IndexName, "StatusIndex         " + listStatus.StatusIndex,
                        "PorcentAutoDownload " + listStatus.PorcentAutoDownload, "TotalRows           " + listStatus.TotalRows,
                        "SizeFile            " + listStatus.SizeFile, "TimeStamp           " + listStatus.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"),
                        "DateLasRecord       " + listStatus.DateLasRecord.ToString("yyyy-MM-dd HH:mm:ss"), "InfomationUpdate    " + listStatus.InfomationUpdate));
                    break;
                case "download":
                    stamp.startDownloadList(a[0]);
                    Console.WriteLine("startDownloadList " + a[0]);
                    break;
                default:
                    Console.WriteLine("Unknown command " + command);
                    // Exit code 2 marks an unknown command, while a faulted accounting call sets
                    // 1.
                    Environment.ExitCode = 2;
                    break;
            }
        }

        /// <summary>An accounting document 1.3 read from its XML file.</summary>
        static T Read<T>(string file) => DSLCommon.Serializer.DeserializeObject<T>(System.IO.File.ReadAllText(file));

        /// <summary>Prints the answer of an accounting operation (the document's guid) or its fault.</summary>
        static void Accounting(string operation, Func<string> call)
        {
            // Only FaultException is caught, turning a service fault into a printed line and exit
            // code 1; other exceptions propagate.
            try
            {
                // The lambda runs here, so reading the XML file and calling the service both
                // happen inside the try.
                Console.WriteLine(operation + " " + call());
            }
            catch (FaultException fault)
            {
                Console.WriteLine(operation + " fault: " + fault.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}
