// Stand-in for the application server's REST services (not part of this project), on the port
// of <SaciEndPoint>: storageRestServices/addapi/servicios/ambiente/<company guid> answers the
// company's <data>/<guid>/company.json; UtilitiesRestServices/addapi/util/test answers the SQL
// Server connection data of the settings, encrypted with UtilsCryptography.CryptoProvider.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace SaciServer
{
    static class RestServices
    {
        public static void Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            // Answered one by one on this thread: the WCF hosts keep the thread pool's threads busy.
            new Thread(() =>
            {
                while (true) Answer(listener.GetContext());
            }) { IsBackground = true }.Start();
        }

        static void Answer(HttpListenerContext context)
        {
            int status = 200;
            string body;
            string path = Regex.Replace(context.Request.Url.AbsolutePath, "/+", "/");
            try
            {
                var ambiente = Regex.Match(path, "/storageRestServices/addapi/servicios/ambiente/([^/]+)$");
                if (ambiente.Success)
                {
                    string file = Path.Combine(Program.DataFolder, ambiente.Groups[1].Value, "company.json");
                    if (File.Exists(file)) body = File.ReadAllText(file);
                    else { status = 404; body = "{\"error\":\"Empresa no encontrada\"}"; }
                }
                else if (path.EndsWith("/UtilitiesRestServices/addapi/util/test"))
                {
                    string data = JsonConvert.SerializeObject(new
                    {
                        server = ConfigurationManager.AppSettings["SqlServer"],
                        user = ConfigurationManager.AppSettings["SqlUser"],
                        pwd = ConfigurationManager.AppSettings["SqlPassword"]
                    });
                    body = JsonConvert.SerializeObject(new { test = UtilsCryptography.CryptoProvider.Encrypt(data), action = "test" });
                }
                else { status = 404; body = "{\"error\":\"No encontrado\"}"; }
            }
            catch (Exception ex)
            {
                status = 500;
                body = JsonConvert.SerializeObject(new { error = ex.Message });
            }
            Console.WriteLine(status + " " + path);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
