using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using DSLCommon;
using Indexer.Implement.Index;
using Newtonsoft.Json;
using SaciEntities.Sessions;
using SaciEntities.Sessions.Etc;
using SaciReferences.SecurityService;
using SaciReferences.SessionsServices;

// Every fixture writes SaciServer.exe.config beside the tests before starting it: one class at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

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
        /// <summary>The companies of the example store: one of each storage kind, both of this RFC.</summary>
        public const string Lucene = "5d0c2a6e-1b3f-4c8a-9e2d-7f6a4b3c2d11", Sql = "8a1e4f2b-6c3d-4e5f-8a9b-0c1d2e3f4a22", Rfc = "EJE010203AB4";
        /// <summary>The companies' certificate in the example store and its password.</summary>
        public const string Certificate = "c5d00000-0000-0000-0000-000000000001", Password = "12345678a";
        public readonly string EndPoint, Store;
        public const string FtpPassword = "satpass";
        public readonly string SatFolder, FtpFolder;
        readonly int ftpPort = FreePort();
        Process ftp;
        readonly List<Process> processes = new List<Process>();

        public Servers()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            EndPoint = "http://127.0.0.1:" + FreePort() + "/saci/";
            FtpFolder = Path.GetFullPath(Path.Combine(bin, "../../../../../002_CFDStamp/example/sat"));
            StartFtp(FtpPassword);
            SatFolder = Path.Combine(bin, "sat" + ftpPort);
            Directory.CreateDirectory(SatFolder);
            Store = Path.Combine(bin, "data-" + Guid.NewGuid());
            foreach (string file in Directory.GetFiles(Path.Combine(bin, "store"), "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(Store, file.Substring(Path.Combine(bin, "store").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            string adminPAQ = StartPac(bin, AdminPAQOffset), nominas = StartPac(bin, NominasOffset), retenciones = StartPac(bin, RetencionesOffset);
            File.WriteAllText(Path.Combine(bin, "SaciServer.exe.config"),
                "<configuration><appSettings file=\"Descriptions.config\">" +
                "<add key=\"SaciEndPoint\" value=\"" + EndPoint + "\" /><add key=\"DataFolder\" value=\"" + Store + "\" />" +
                "<add key=\"user:addviewer\" value=\"addviewer\" /><add key=\"PlugIns\" value=\"CFDStamp.dll\" />" +
                "<add key=\"Fiscal/AppSettings/URLAdminPAQ\" value=\"" + adminPAQ + "\" />" +
                "<add key=\"Fiscal/AppSettings/URLNominas\" value=\"" + nominas + "\" />" +
                "<add key=\"Fiscal/AppSettings/URLRetenciones\" value=\"" + retenciones + "\" />" +
                "<add key=\"Fiscal/AppSettings/PathXSLT\" value=\"" + Path.Combine(bin, "xslt") + "/\" />" +
                "<add key=\"Fiscal/AppSettings/fileNameTimbreFiscalXSLT\" value=\"cadenaoriginal_TFD_1_1.xslt\" />" +
                "<add key=\"DigitalStorage/AppSettings/PathXSD\" value=\"" + Path.Combine(bin, "xsd") + "/\" />" +
                "<add key=\"Fiscal/AppSettings/URLCancelacionCFDAdminPAQ\" value=\"" + adminPAQ + "\" />" +
                "<add key=\"Fiscal/AppSettings/URLCancelacionCFDNominas\" value=\"" + nominas + "\" />" +
                "<add key=\"Fiscal/AppSettings/URLCancelacionRetenciones\" value=\"" + retenciones + "\" />" +
                "<add key=\"Fiscal/AppSettings/RetencionNameSpaceCancel\" value=\"http://www.sat.gob.mx/esquemas/retencionpago/1\" />" +
                "<add key=\"Fiscal/AppSettings/FTPListSAT\" value=\"ftp://127.0.0.1:" + ftpPort + "/\" />" +
                "<add key=\"Fiscal/AppSettings/FtpSATUserName\" value=\"sat\" /><add key=\"Fiscal/AppSettings/FtpSATPassword\" value=\"" + FtpPassword + "\" />" +
                "<add key=\"Fiscal/AppSettings/FullPathCSDUpload\" value=\"" + Path.Combine(SatFolder, "CSD.txt") + "\" />" +
                "<add key=\"Fiscal/AppSettings/FullPathFoliosCFDUpload\" value=\"" + Path.Combine(SatFolder, "FoliosCFD.txt") + "\" />" +
                "<add key=\"Fiscal/AppSettings/AutoDownloadCSDLists\" value=\"true\" />" +
                "</appSettings><system.serviceModel><client>" +
                "<endpoint address=\"" + EndPoint + "sacisecurity\" binding=\"basicHttpBinding\" contract=\"SecurityService.ISecurityService\" />" +
                "<endpoint address=\"" + EndPoint + "sessions\" binding=\"basicHttpBinding\" contract=\"SessionsServices.ISessionServices\" />" +
                "<endpoint address=\"" + EndPoint + "configuration\" binding=\"basicHttpBinding\" contract=\"ConfigurationServices.IConfiguration\" />" +
                "<endpoint address=\"" + EndPoint + "digitalstorage\" binding=\"basicHttpBinding\" contract=\"DigitalStorageServices.IDigitalStorageServices\" />" +
                "</client></system.serviceModel></configuration>");
            // The cancellation services of each kind at the PAC that stamped it (PACServices.config beside CFDStamp.dll).
            File.WriteAllText(Path.Combine(bin, "PACServices.config"), "<PACServices>" +
                "<CancelacionFactura33 value=\"" + adminPAQ + "\" /><CancelacionFactura40 value=\"" + adminPAQ + "\" />" +
                "<CancelacionPago value=\"" + adminPAQ + "\" /><CancelacionPago40 value=\"" + adminPAQ + "\" /><Cancela_3 value=\"" + adminPAQ + "\" />" +
                "<CancelacionNomina33 value=\"" + nominas + "\" /><CancelacionNomina40 value=\"" + nominas + "\" />" +
                "<CancelacionRetencion33 value=\"" + retenciones + "\" /><CancelacionRetencion20 value=\"" + retenciones + "\" /></PACServices>");
            Start(Path.Combine(bin, "SaciServer.exe"), "", "SaciServer listening");
        }

        public T Client<T>(string service)
        {
            return new ChannelFactory<T>(new BasicHttpBinding(), EndPoint + service).CreateChannel();
        }

        /// <summary>Signs in as a client application of that type working on the company; returns the session guid.</summary>
        public string Login(SaciEntities.Sessions.Type appType, string company = Lucene)
        {
            Session session = Client<ISecurityService>("sacisecurity").Login(new Session { user = new User { name = "addviewer", password = "addviewer" }, aplication = new Aplication { type = appType } });
            Client<ISessionServices>("sessions").SetValueObSession(session, "ObSession", new ObSession
            {
                Guid = session.guid,
                ControlTagSaci = new ControlTagSaci { GuidDSL = company, Rfc = Rfc, timeZone = new SaciEntities.Etc.TimeZone { offset = -6 }, licenciamiento = new SaciEntities.Etc.Licenciamiento() }
            });
            return session.guid;
        }

        /// <summary>The path of a document's file in the store (extension "json" for its terms, "xml" for its body).</summary>
        public string StoreFile(string company, string guid, string extension)
        {
            return Path.Combine(Store, company, "documents", guid + "." + extension);
        }

        /// <summary>A term of a stored document; null when the document (or, while it is written, its file) or the term is not there.</summary>
        public string Term(string company, string guid, string name)
        {
            string file = StoreFile(company, guid, "json");
            try
            {
                return File.Exists(file) ? DigitalStorage.Store.Get(JsonConvert.DeserializeObject<List<IndexTerm>>(File.ReadAllText(file)), name) : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>The term once the stored document has it (with that value), or has an error, or after 30 s.</summary>
        public string Wait(string company, string guid, string name, string value = null)
        {
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 30; Thread.Sleep(200))
            {
                string found = Term(company, guid, name);
                if (found != null && (value == null || found == value) || Term(company, guid, "errorStatus") != null)
                    break;
            }
            return Term(company, guid, name);
        }

        /// <summary>The PAC stand-in's record of what it stamped (the PAC of that clock offset).</summary>
        public string PacRecord(int offset) => File.ReadAllText(Path.Combine(Store, "pac" + offset, "stamped.json"));

        /// <summary>DocumentParameters of these type/key/value items, as XML.</summary>
        public static string Parameters(params string[][] items)
        {
            var parameters = new DocumentParameters { Version = "1.0" };
            foreach (var item in items)
                parameters.Parameters.Add(new Parameter { Type = item[0], Key = item[1], Value = item[2] });
            return Serializer.SerializeObject(parameters);
        }

        /// <summary>StampDocument of an example document dated hours before now (every PAC's clock is within one hour).</summary>
        public string Stamp(string session, string file, string type, string password = Password, double hours = -2, string id = "")
        {
            string xml = Regex.Replace(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "documents", file)),
                "(Fecha|FechaExp)=\"[^\"]*\"", "$1=\"" + DateTime.Now.AddHours(hours).ToString("yyyy-MM-ddTHH:mm:ss") + "\"");
            return Client<IStampServiceDocStyle>("StampServiceDocStyle").StampDocument(Parameters(new[] { "session", "id", session }, new[] { "document", "id", id },
                new[] { "document", "type", type }, new[] { "document", "xml", xml }, new[] { "certificate", "id", Certificate }, new[] { "certificate", "password", password }));
        }

        /// <summary>The document id of a DocumentResult.</summary>
        public static string Id(string answer) => Regex.Match(answer, "Key=\"id\" Value=\"([^\"]+)\"").Groups[1].Value;

        string StartPac(string bin, int offsetMinutes)
        {
            string endPoint = "http://127.0.0.1:" + FreePort() + "/pac/";
            Start(Path.Combine(bin, "PacServer.exe"), endPoint + " " + offsetMinutes + " " + Path.Combine(Store, "pac" + offsetMinutes), "PacServer listening");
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

        internal static int FreePort()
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
            Directory.Delete(Store, true);
        }
    }
}
