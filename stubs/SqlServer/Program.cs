// Starts the SQL Server stand-in (see TdsServer.cs) with the settings in SqlServer.exe.config;
// the optional argument is the data folder.
using System;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace SqlServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            string data = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["DataFolder"]);
            var server = new TdsServer(int.Parse(settings["Port"]), settings["User"], settings["Password"], settings["ProductVersion"], data);
            try { server.StartBrowser(); }
            catch (SocketException e) { Console.WriteLine("SQL Browser (UDP 1434) not started: " + e.Message); }
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + ", databases in " + Path.GetFullPath(data));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
