// Asks the hosted StampServiceDocStyle for the PAC's date and time, as a client does: signs in at
// the security service, then calls GetCurrenPactDateTime and GetCurrenPactDateTimeRetenciones.
// Usage: CFDStampExample.exe <SaciEndPoint> <user> <password> [<application type>]
using System;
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
            SaciEntities.Sessions.Type appType = args.Length > 3
                ? (SaciEntities.Sessions.Type)Enum.Parse(typeof(SaciEntities.Sessions.Type), args[3])
                : SaciEntities.Sessions.Type.Desktop;
            BasicHttpBinding binding = new BasicHttpBinding();

            ISecurityService security = new ChannelFactory<ISecurityService>(binding, endPoint + "sacisecurity").CreateChannel();
            Session session = security.Login(new Session { user = new User { name = args[1], password = args[2] }, aplication = new Aplication { type = appType } });

            IStampServiceDocStyle stamp = new ChannelFactory<IStampServiceDocStyle>(binding, endPoint + "StampServiceDocStyle").CreateChannel();
            Console.WriteLine("GetCurrenPactDateTime            " + stamp.GetCurrenPactDateTime(session.guid).ToString("yyyy-MM-dd HH:mm:ss"));
            Console.WriteLine("GetCurrenPactDateTimeRetenciones " + stamp.GetCurrenPactDateTimeRetenciones(session.guid).ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }
}
