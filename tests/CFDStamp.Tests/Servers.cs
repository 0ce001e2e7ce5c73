using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using SaciEntities.Sessions;
using SaciReferences.SecurityService;

namespace CFDStamp.Tests
{
    /// <summary>
    /// The application-server stand-in hosting the CFDStamp plug-in on a free port, with its own
    /// settings beside it, and three PAC stand-ins whose clocks run apart, one per URL setting.
    /// The SAT lists come from an FTP server (pyftpdlib) serving 002_CFDStamp/example/sat and land
    /// in a folder of their own, SatFolder.
    /// </summary>
    public class Servers : IDisposable
    {
        public const int AdminPAQOffset = 60, NominasOffset = 120, RetencionesOffset = -60;
        public readonly string EndPoint;
        public const string FtpPassword = "satpass";
        public readonly string SatFolder, FtpFolder;
        readonly int ftpPort = FreePort();
        Process ftp;
        readonly List<Process> processes = new List<Process>();

        public Servers()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string adminPAQ = StartPac(bin, AdminPAQOffset), nominas = StartPac(bin, NominasOffset), retenciones = StartPac(bin, RetencionesOffset);
            EndPoint = "http://127.0.0.1:" + FreePort() + "/saci/";
            FtpFolder = Path.GetFullPath(Path.Combine(bin, "../../../../../002_CFDStamp/example/sat"));
            StartFtp(FtpPassword);
            SatFolder = Path.Combine(bin, "sat" + ftpPort);
            Directory.CreateDirectory(SatFolder);
            File.WriteAllText(Path.Combine(bin, "SaciServer.exe.config"),
                "<configuration><appSettings>" +
                "<add key=\"SaciEndPoint\" value=\"" + EndPoint + "\" /><add key=\"DataFolder\" value=\"data\" />" +
                "<add key=\"user:addviewer\" value=\"addviewer\" /><add key=\"PlugIns\" value=\"CFDStamp.dll\" />" +
                "<add key=\"Fiscal/AppSettings/URLAdminPAQ\" value=\"" + adminPAQ + "\" />" +
                "<add key=\"Fiscal/AppSettings/URLNominas\" value=\"" + nominas + "\" />" +
                "<add key=\"Fiscal/AppSettings/URLRetenciones\" value=\"" + retenciones + "\" />" +
                "<add key=\"Fiscal/AppSettings/FTPListSAT\" value=\"ftp://127.0.0.1:" + ftpPort + "/\" />" +
                "<add key=\"Fiscal/AppSettings/FtpSATUserName\" value=\"sat\" /><add key=\"Fiscal/AppSettings/FtpSATPassword\" value=\"" + FtpPassword + "\" />" +
                "<add key=\"Fiscal/AppSettings/FullPathCSDUpload\" value=\"" + Path.Combine(SatFolder, "CSD.txt") + "\" />" +
                "<add key=\"Fiscal/AppSettings/FullPathFoliosCFDUpload\" value=\"" + Path.Combine(SatFolder, "FoliosCFD.txt") + "\" />" +
                "<add key=\"Fiscal/AppSettings/AutoDownloadCSDLists\" value=\"true\" />" +
                "</appSettings><system.serviceModel><client>" +
                "<endpoint address=\"" + EndPoint + "sessions\" binding=\"basicHttpBinding\" contract=\"SessionsServices.ISessionServices\" />" +
                "<endpoint address=\"" + EndPoint + "configuration\" binding=\"basicHttpBinding\" contract=\"ConfigurationServices.IConfiguration\" />" +
                "</client></system.serviceModel></configuration>");
            Start(Path.Combine(bin, "SaciServer.exe"), "", "SaciServer listening");
        }

        public T Client<T>(string service)
        {
            return new ChannelFactory<T>(new BasicHttpBinding(), EndPoint + service).CreateChannel();
        }

        /// <summary>Signs in as a client application of that type; returns the session guid.</summary>
        public string Login(SaciEntities.Sessions.Type appType)
        {
            return Client<ISecurityService>("sacisecurity").Login(new Session { user = new User { name = "addviewer", password = "addviewer" }, aplication = new Aplication { type = appType } }).guid;
        }

        string StartPac(string bin, int offsetMinutes)
        {
            string endPoint = "http://127.0.0.1:" + FreePort() + "/pac/";
            Start(Path.Combine(bin, "PacServer.exe"), endPoint + " " + offsetMinutes, "PacServer listening");
            return endPoint + "service";
        }

        /// <summary>(Re)starts the FTP server on its port, user "sat" with that password.</summary>
        public void StartFtp(string password)
        {
            if (ftp != null) { ftp.Kill(); ftp.WaitForExit(); processes.Remove(ftp); }
            ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + ftpPort + " -u sat -P " + password + " -d \"" + FtpFolder + "\"") { UseShellExecute = false, RedirectStandardError = true });
            processes.Add(ftp);
            while (!ftp.StandardError.ReadLine().Contains("starting FTP server")) { }
            StreamReader log = ftp.StandardError;
            new System.Threading.Thread(() => log.ReadToEnd()) { IsBackground = true }.Start();
        }

        void Start(string exe, string arguments, string ready)
        {
            Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            processes.Add(process);
            while (!process.StandardOutput.ReadLine().StartsWith(ready)) { }
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            foreach (Process process in processes)
                process.Kill();
        }
    }
}
