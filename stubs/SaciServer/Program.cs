// Stand-in for the application server (not part of this project): one program that hosts the
// server's WCF services (basicHttpBinding) under <SaciEndPoint> and its REST calls on the same
// port. Usage: SaciServer.exe [<SaciEndPoint> [<data folder>]]; defaults from SaciServer.exe.config.
using System;
using System.Configuration;
using System.ServiceModel;
using System.Threading;

namespace SaciServer
{
    static class Program
    {
        public static string DataFolder;

        static void Main(string[] args)
        {
            string endPoint = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["SaciEndPoint"];
            DataFolder = args.Length > 1 ? args[1] : ConfigurationManager.AppSettings["DataFolder"];
            DigitalStorage.Store.Folder = DataFolder;
            if (!endPoint.EndsWith("/")) endPoint += "/";
            // Mono's WCF hosts block thread-pool threads, which the port's HTTP listener also needs.
            ThreadPool.SetMinThreads(64, 64);

            // One line per service: the class, its contract and its address under <SaciEndPoint>.
            Host(typeof(SecurityService), typeof(SaciReferences.SecurityService.ISecurityService), endPoint + "sacisecurity");
            Host(typeof(SessionsService), typeof(SaciReferences.SessionsServices.ISessionServices), endPoint + "sessions");
            Host(typeof(DigitalStorageService), typeof(SaciReferences.DigitalStorageServices.IDigitalStorageServices), endPoint + "digitalstorage");
            Host(typeof(ConfigurationService), typeof(SaciReferences.ConfigurationServices.IConfiguration), endPoint + "configuration");
            PlugIns.Host(endPoint);
            RestServices.Start(new Uri(endPoint).Port);

            Console.WriteLine("SaciServer listening at " + endPoint);
            Thread.Sleep(Timeout.Infinite);
        }

        internal static void Host(Type service, Type contract, string address)
        {
            var host = new ServiceHost(service, new Uri(address));
            host.AddServiceEndpoint(contract, new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, "");
            host.Description.Behaviors.Add(new FaultMessages());
            host.Open();
        }
    }
}
