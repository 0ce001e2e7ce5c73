// Calls the hosted CFDStamp services as a client does: signs in at the security service, then
// runs one command. Without a command it asks StampServiceDocStyle for the PAC's date and time
// (GetCurrenPactDateTime and GetCurrenPactDateTimeRetenciones).
// Usage: CFDStampExample.exe <SaciEndPoint> <user> <password> [<application type>] [<command> <arguments>...]
using System;
using System.Linq;
using System.ServiceModel;
using CFDStamp;
using SaciEntities.Sessions;
using SaciReferences.SecurityService;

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
            string command = args.Length > next ? args[next] : "clock";
            string[] a = args.Skip(next + 1).ToArray();
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };

            ISecurityService security = new ChannelFactory<ISecurityService>(binding, endPoint + "sacisecurity").CreateChannel();
            Session session = security.Login(new Session { user = new User { name = args[1], password = args[2] }, aplication = new Aplication { type = appType } });

            IStampServiceDocStyle docStyle = new ChannelFactory<IStampServiceDocStyle>(binding, endPoint + "StampServiceDocStyle").CreateChannel();
            IStampService stamp = new ChannelFactory<IStampService>(binding, endPoint + "StampService").CreateChannel();
            IRFCVerificationServices rfcServices = new ChannelFactory<IRFCVerificationServices>(binding, endPoint + "RFCVerificationServices").CreateChannel();
            switch (command)
            {
                case "clock":
                    Console.WriteLine("GetCurrenPactDateTime            " + docStyle.GetCurrenPactDateTime(session.guid).ToString("yyyy-MM-dd HH:mm:ss"));
                    Console.WriteLine("GetCurrenPactDateTimeRetenciones " + docStyle.GetCurrenPactDateTimeRetenciones(session.guid).ToString("yyyy-MM-dd HH:mm:ss"));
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
                default:
                    Console.WriteLine("Unknown command " + command);
                    Environment.ExitCode = 2;
                    break;
            }
        }
    }
}
