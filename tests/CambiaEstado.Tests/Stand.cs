/*
 * Builds the environment the CambiaEstado end-to-end tests run against, and removes it afterwards.
 * The constructor starts a TdsServer and runs the example's SQL scripts into it. It then writes
 * the two configuration files, copies the store, launches SaciServer.exe on a free port and waits
 * until it answers. Tests build arguments with Args, launch the program with Run and read its log
 * with LogText, and ResetStore restores the store between tests. Every Stand writes the same two
 * files into the output folder, and parallel test runs are turned off for the whole assembly.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using SqlServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CambiaEstado.Tests
{
    /// <summary>
    /// What a run needs, on free ports and in a temporary folder: the SQL Server stand-in with the
    /// example's databases, the application-server stand-in with a copy of the example's store, the
    /// example's client configuration beside ConfigurationManagement.dll and small batches in
    /// UtilConfiguration.config beside the program.
    /// </summary>
    public class Stand : IDisposable
    {
        public const string Company = "3f2b6a1e-8c4d-4e0f-9a7b-2d5c1e9f0a11";
        /// <summary>
        /// This is five directories up from the test output folder, and both Example and the stubs
        /// folder that Start puts on the PATH are found under it.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        static readonly string Example = Path.Combine(Root, "004_CambiaEstado", "example");
        /// <summary>
        /// Each Stand gets a new folder that holds the SQL data, the store and the logs, and
        /// Dispose deletes it with everything inside.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cambiaestado-" + Guid.NewGuid().ToString("N"));
        public string Bin => AppDomain.CurrentDomain.BaseDirectory;
        public readonly string ConnectionString;
        readonly TdsServer sql;
        readonly Process server;

        public Stand()
        {
            Directory.CreateDirectory(Dir);
            // Port 0 is passed in, and the connection string reads the real port back from
            // sql.Port; the server keeps its data under Dir/sql.
            sql = new TdsServer(0, "sa", "secret", "14.0.1000.169", Path.Combine(Dir, "sql"));
            ConnectionString = "Data Source=127.0.0.1," + sql.Port + ";Initial Catalog=ctEmpresaDemo;User ID=sa;Password=secret";
            // The one connection string is pointed at each database in turn by swapping the
            // catalog name, and each script Example/<db>.sql is sent as a single batch.
            foreach (string db in new[] { "GeneralesSQL", "ctEmpresaDemo" })
                using (var conn = new SqlConnection(ConnectionString.Replace("ctEmpresaDemo", db)))
                {
                    conn.Open();
                    new SqlCommand(File.ReadAllText(Path.Combine(Example, db + ".sql")), conn).ExecuteNonQuery();
                }

            int port = FreePort();
            // The port in the example's client configuration is rewritten, so an address such as
            // host:18080/saci/ becomes host:<free port>/saci/, where SaciServer listens.
            File.WriteAllText(Path.Combine(Bin, "ConfigurationClient.config"),
                File.ReadAllText(Path.Combine(Example, "ConfigurationClient.config")).Replace(":18080/", ":" + port + "/"));
            File.WriteAllText(Path.Combine(Bin, "UtilConfiguration.config"),
                "<configuration><pagin value=\"2\" /><SQLTimeOut value=\"30\" /><remove value=\"2\" /><insert value=\"2\" /></configuration>");
            // The store has to exist before SaciServer starts, because its folder is passed on the
            // command line.
            ResetStore();
            server = Start(Path.Combine(Bin, "SaciServer.exe"), "http://127.0.0.1:" + port + "/saci/ " + Path.Combine(Dir, "store"));
            // This blocks on the redirected output until the ready line appears, so no test calls
            // the server before it listens.
            while (!server.StandardOutput.ReadLine().StartsWith("SaciServer listening")) { }
            // The first call of a fresh server is slow, and CambiaEstado waits only 3 s for the provider.
            new WebClient().DownloadString("http://127.0.0.1:" + port + "/saci//storageRestServices/addapi/servicios/ambiente/" + Company);
        }

        /// <summary>The store as the example ships it, with the company's provider.</summary>
        public void ResetStore(string provider = "Lucene")
        {
            // Documents that already exist are overwritten from the example, but files the example
            // lacks are left in place.
            string store = Path.Combine(Dir, "store", Company);
            Directory.CreateDirectory(Path.Combine(store, "documents"));
            foreach (string file in Directory.GetFiles(Path.Combine(Example, "data", Company, "documents")))
                File.Copy(file, Path.Combine(store, "documents", Path.GetFileName(file)), true);
            // Every occurrence of Lucene is replaced by provider, so with the default the file is
            // copied unchanged.
            File.WriteAllText(Path.Combine(store, "company.json"),
                File.ReadAllText(Path.Combine(Example, "data", Company, "company.json")).Replace("Lucene", provider));
        }

        /// <summary>Guids of the references that a stored document holds, each with its ApplicationType.</summary>
        public string[] References(string document)
        {
            // A stored document is a JSON array of terms with Name and Value, and the
            // DocumentReferences Value is itself a JSON array kept as a string, so it is parsed a
            // second time. For example, [{"Guid":"g1","ApplicationType":"2"}] gives ["g1:2"], and
            // a document without that term gives an empty array.
            var terms = JArray.Parse(File.ReadAllText(Path.Combine(Dir, "store", Company, "documents", document + ".json")));
            var value = (string)terms.FirstOrDefault(t => (string)t["Name"] == "DocumentReferences")?["Value"];
            return value == null ? new string[0] : JArray.Parse(value).Select(r => r["Guid"] + ":" + r["ApplicationType"]).ToArray();
        }

        /// <summary>The usual arguments: this company, system 11, the option, 2020, log file name.</summary>
        public string[] Args(string option, string log, string system = "11")
            => new[] { Company, system, ConnectionString, "7", option, "2020-01-01", "2020-12-31", Log(log) };

        public string Log(string name) => Path.Combine(Dir, name);

        /// <summary>
        /// This reads the .txt file beside the named log, so LogText("kept.log") reads
        /// Dir/kept.txt.
        /// </summary>
        public string LogText(string name) => File.ReadAllText(Path.ChangeExtension(Log(name), ".txt"));

        /// <summary>Runs CambiaEstado under Xvfb through Driver; returns what it printed.</summary>
        public string Run(string answers, params string[] args)
        {
            // The answers string comes first, then every argument in double quotes, so paths and
            // the connection string stay single arguments.
            var process = Start("xvfb-run", "-a mono \"" + Path.Combine(Bin, "CambiaEstado.Tests.exe") + "\" " + answers + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            // Output is read to the end before waiting, so a full pipe cannot stall the child. The
            // 120000 ms limit is two minutes, and a timeout fails the test with the output as its
            // message.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120000), output);
            return output;
        }

        static Process Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            // An .exe is run through mono, with its quoted path put in front of the arguments.
            if (file.EndsWith(".exe")) { info.FileName = "mono"; info.Arguments = "\"" + file + "\" " + arguments; }
            if (file == "xvfb-run") info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The stubs folder goes first on the PATH, so programs the run starts by name are
            // found there.
            info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "HostPrograms") + ":" + info.EnvironmentVariables["PATH"];
            return Process.Start(info);
        }

        static int FreePort()
        {
            // Listening on port 0 lets the system pick a free loopback port, which is read and
            // released at once.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The server and the SQL server are stopped before the folder is deleted, because each
            // of them uses files under Dir.
            server.Kill();
            sql.Stop();
            Directory.Delete(Dir, true);
        }
    }
}
