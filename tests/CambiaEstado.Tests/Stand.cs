using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CambiaEstado.Tests
{
    /// <summary>
    /// What a run needs, in a temporary folder: the application-server stand-in on a free port with
    /// its store, the client configuration that part 001 finds through the registry, and the
    /// settings beside CambiaEstado.exe.
    /// </summary>
    public class Stand : IDisposable
    {
        public const string Company = "3f2b6a1e-8c4d-4e0f-9a7b-2d5c1e9f0a11";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cambiaestado-" + Guid.NewGuid().ToString("N"));
        public string Bin => AppDomain.CurrentDomain.BaseDirectory;
        readonly Process server;

        public Stand()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "base", "ConfiguradorADD"));
            Directory.CreateDirectory(Path.Combine(Dir, "data", Company, "documents"));
            int port = FreePort();
            File.WriteAllText(Path.Combine(Dir, "base", "ConfiguradorADD", "ConfigurationClient.config"),
                "<configuration><SaciClientSection><add key=\"Saci\" value=\"127.0.0.1\" />" +
                "<add key=\"SaciEndPoint\" value=\"http://127.0.0.1:" + port + "/saci/\" /></SaciClientSection>" +
                "<AddViewerSection><add key=\"AppUser\" value=\"addviewer\" /><add key=\"AppUserPswd\" value=\"addviewer\" /></AddViewerSection></configuration>");
            File.WriteAllText(Path.Combine(Bin, "UtilConfiguration.config"),
                "<configuration><pagin value=\"2\" /><SQLTimeOut value=\"30\" /><remove value=\"2\" /><insert value=\"2\" /></configuration>");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Example Vendor\LORLEREL I Servidor de Aplicaciones"))
            {
                key.SetValue("DIRECTORIOBASE", Path.Combine(Dir, "base"));
                key.Flush();
            }
            SetProvider("Lucene");

            server = Start(Path.Combine(Bin, "SaciServer.exe"), "http://127.0.0.1:" + port + "/saci/ " + Path.Combine(Dir, "data"));
            while (!server.StandardOutput.ReadLine().StartsWith("SaciServer listening")) { }
            // The first call of a fresh server is slow; CambiaEstado waits 3 s for the provider.
            new WebClient().DownloadString("http://127.0.0.1:" + port + "/saci//storageRestServices/addapi/servicios/ambiente/" + Company);
        }

        public void SetProvider(string provider)
        {
            File.WriteAllText(Path.Combine(Dir, "data", Company, "company.json"), "{\"guid\":\"" + Company + "\",\"provider\":\"" + provider + "\"}");
        }

        /// <summary>Runs CambiaEstado under Xvfb through Driver; returns what it printed.</summary>
        public string Run(string answers, params string[] args)
        {
            var process = Start("xvfb-run", "-a mono \"" + Path.Combine(Bin, "CambiaEstado.Tests.exe") + "\" " + answers + " " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120000), output);
            return output;
        }

        public string Log(string name) => Path.Combine(Dir, name);

        static Process Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            if (file.EndsWith(".exe")) { info.FileName = "mono"; info.Arguments = "\"" + file + "\" " + arguments; }
            info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/HostPrograms")) + ":" + info.EnvironmentVariables["PATH"];
            return Process.Start(info);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(Dir, true);
        }
    }
}
