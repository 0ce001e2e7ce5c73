// Calls the hosted CFDStamp services as a client does: signs in at the security service, puts the
// company (setting "Company", or a company guid given before the command) and its RFC ("Rfc") in
// the session, then runs one command. Without a command it asks StampServiceDocStyle for the
// PAC's date and time (GetCurrenPactDateTime and GetCurrenPactDateTimeRetenciones).
// Usage: CFDStampExample.exe <SaciEndPoint> <user> <password> [<application type>] [<company guid>] [<command> <arguments>...]
// Accounting 1.3: polizas|balanza|catalogo|auxctas|auxfolios <xml> [<certificate guid> <password>].
using System;
using System.Configuration;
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
    static class Program
    {
        static void Main(string[] args)
        {
            string endPoint = args[0].TrimEnd('/') + "/";
            SaciEntities.Sessions.Type appType = SaciEntities.Sessions.Type.Desktop;
            int next = 3;
            if (args.Length > 3 && Enum.TryParse(args[3], out appType))
                next = 4;
            else
                appType = SaciEntities.Sessions.Type.Desktop;
            string company = ConfigurationManager.AppSettings["Company"];
            if (args.Length > next && Guid.TryParse(args[next], out Guid guid))
                company = args[next++];
            string command = args.Length > next ? args[next] : "clock";
            string[] a = args.Skip(next + 1).ToArray();
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };

            ISecurityService security = new ChannelFactory<ISecurityService>(binding, endPoint + "sacisecurity").CreateChannel();
            Session session = security.Login(new Session { user = new User { name = args[1], password = args[2] }, aplication = new Aplication { type = appType } });
            new ChannelFactory<ISessionServices>(binding, endPoint + "sessions").CreateChannel().SetValueObSession(session, "ObSession", new ObSession
            {
                Guid = session.guid,
                User = args[1],
                ControlTagSaci = new ControlTagSaci { GuidDSL = company, Rfc = ConfigurationManager.AppSettings["Rfc"], timeZone = new SaciEntities.Etc.TimeZone { offset = -6, standardName = "Central Standard Time (Mexico)" } }
            });

            IStampServiceDocStyle docStyle = new ChannelFactory<IStampServiceDocStyle>(binding, endPoint + "StampServiceDocStyle").CreateChannel();
            IStampService stamp = new ChannelFactory<IStampService>(binding, endPoint + "StampService").CreateChannel();
            IRFCVerificationServices rfcServices = new ChannelFactory<IRFCVerificationServices>(binding, endPoint + "RFCVerificationServices").CreateChannel();
            switch (command)
            {
                case "clock":
                    Console.WriteLine("GetCurrenPactDateTime            " + docStyle.GetCurrenPactDateTime(session.guid).ToString("yyyy-MM-dd HH:mm:ss"));
                    Console.WriteLine("GetCurrenPactDateTimeRetenciones " + docStyle.GetCurrenPactDateTimeRetenciones(session.guid).ToString("yyyy-MM-dd HH:mm:ss"));
                    break;
                case "certificate":
                    Console.WriteLine("StampServiceDocStyle.ValidateCertificatePassword " + docStyle.ValidateCertificatePassword(session.guid, a[0], a[1], a.Length > 2 ? a[2] : ""));
                    Console.WriteLine("StampService.ValidateCertificatePassword         " + stamp.ValidateCertificatePassword(session.guid, a[0], Convert.ToBase64String(Encoding.Default.GetBytes(a[1])), a.Length > 2 ? a[2] : ""));
                    break;
                case "lock":
                    stamp.LockCertificate(session.guid, a[0], bool.Parse(a[1]));
                    Console.WriteLine("LockCertificate " + a[0] + " " + a[1]);
                    break;
                case "fields":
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
                case "captcha":
                    Console.WriteLine(docStyle.GetUrlCaptcha(a[0]));
                    break;
                case "schema":
                    foreach (string message in rfcServices.ValidateXmlSchema(System.IO.File.ReadAllText(a[0]), System.IO.File.ReadAllText(a[1])))
                        Console.WriteLine(message);
                    break;
                case "repofile":
                    Console.WriteLine(rfcServices.getFileContentByHttps(a[0], a[1]));
                    break;
                case "polizas":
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
                default:
                    Console.WriteLine("Unknown command " + command);
                    Environment.ExitCode = 2;
                    break;
            }
        }

        /// <summary>An accounting document 1.3 read from its XML file.</summary>
        static T Read<T>(string file) => DSLCommon.Serializer.DeserializeObject<T>(System.IO.File.ReadAllText(file));

        /// <summary>Prints the answer of an accounting operation (the document's guid) or its fault.</summary>
        static void Accounting(string operation, Func<string> call)
        {
            try
            {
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
