// Stand-in for the application server's plug-in loading (not part of this project): each
// assembly named in the "PlugIns" setting is loaded from the program's folder and every class of
// it that implements a [ServiceContract] interface is hosted at <SaciEndPoint><class name>.
// Loading a plug-in reads the attributes of its classes, which builds them (the plug-in's
// [WatcherFile] starts its file watchers and downloaders so).
// The queue workers its [SaciQueue] attributes name are found by the SaciBus stand-in.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Configuration;

namespace SaciServer
{
    static class PlugIns
    {
        public static void Host(string endPoint)
        {
            // The plug-ins reach the server's own services through the <client> endpoints of its
            // settings, written for <SaciEndPoint>; they follow the address the server runs at.
            string configured = (ConfigurationManager.AppSettings["SaciEndPoint"] ?? endPoint).TrimEnd('/') + "/";
            foreach (ChannelEndpointElement client in ((ClientSection)ConfigurationManager.GetSection("system.serviceModel/client")).Endpoints)
                client.Address = new Uri(client.Address.ToString().Replace(configured, endPoint));
            string names = ConfigurationManager.AppSettings["PlugIns"] ?? "";
            foreach (string name in names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Assembly plugIn = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name.Trim()));
                // Mono's WCF client looks contracts up in a cache of the loaded assemblies that it fills
                // without a lock; with the plug-in's references loaded and the cache filled here, the
                // threads its attributes start can create their clients at once.
                LoadReferences(plugIn);
                new SaciReferences.ConfigurationServices.ConfigurationClient();
                foreach (Type service in plugIn.GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract))
                {
                    service.GetCustomAttributes(false);
                    Type contract = service.GetInterfaces().FirstOrDefault(i => i.IsDefined(typeof(ServiceContractAttribute), false));
                    if (contract != null)
                        Program.Host(service, contract, endPoint + service.Name);
                }
            }
        }

        static void LoadReferences(Assembly assembly, HashSet<string> seen = null)
        {
            seen = seen ?? new HashSet<string>();
            foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
            {
                if (!seen.Add(reference.Name))
                    continue;
                try { LoadReferences(Assembly.Load(reference), seen); }
                catch (IOException) { }
            }
        }
    }
}
