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
            switch (command)
            {
                case "clock":
                    Console.WriteLine("GetCurrenPactDateTime            " + docStyle.GetCurrenPactDateTime(session.guid).ToString("yyyy-MM-dd HH:mm:ss"));
                    Console.WriteLine("GetCurrenPactDateTimeRetenciones " + docStyle.GetCurrenPactDateTimeRetenciones(session.guid).ToString("yyyy-MM-dd HH:mm:ss"));
                    break;
                case "liststatus":
                    CFDStamp.Implement.InformationList listStatus = stamp.getStatusMetadataInfo(a[0]);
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
                    Environment.ExitCode = 2;
                    break;
            }
        }
    }
}
