// Stand-in for the PAC's SOAP services (stamping and withholding, not part of this project):
// answers getCurrentDateTime with its own clock; any other operation gets a SOAP fault.
// Usage: PacServer.exe [<PacEndPoint> [<ClockOffsetMinutes>]]; defaults from PacServer.exe.config.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PacServer
{
    static class Program
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Tempuri = "http://tempuri.org/";

        static void Main(string[] args)
        {
            string endPoint = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["PacEndPoint"];
            double offset = double.Parse(args.Length > 1 ? args[1] : ConfigurationManager.AppSettings["ClockOffsetMinutes"]);
            if (!endPoint.EndsWith("/")) endPoint += "/";

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(endPoint);
            listener.Start();
            Console.WriteLine("PacServer listening at " + endPoint);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, offset);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        static void Answer(HttpListenerContext context, double offset)
        {
            XElement operation;
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
                operation = XDocument.Parse(reader.ReadToEnd()).Root.Element(Soap + "Body").Elements().First();

            XElement body;
            if (operation.Name == Tempuri + "getCurrentDateTime")
            {
                string now = XmlConvert.ToString(DateTime.Now.AddMinutes(offset), XmlDateTimeSerializationMode.Local);
                body = new XElement(Tempuri + "getCurrentDateTimeResponse", new XElement(Tempuri + "getCurrentDateTimeResult", now));
            }
            else
            {
                context.Response.StatusCode = 500;
                body = new XElement(Soap + "Fault",
                    new XElement("faultcode", "soap:Client"),
                    new XElement("faultstring", "Operación no disponible: " + operation.Name.LocalName));
            }

            XDocument response = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", body)));
            byte[] bytes = new UTF8Encoding(false).GetBytes(response.ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
