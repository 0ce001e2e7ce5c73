// Stand-in for the PAC's SOAP services (stamping and withholding, not part of this project) and its
// cancellation services (JSON and SOAP, see Cancellation): answers getCurrentDateTime with its own clock and getStamp (a CFDI "comprobante" or a withholding
// "retenciones"): it checks the document's seal against the certificate inside it and its date against
// its clock, and answers a timbre fiscal digital sealed with its own certificate, or a SOAP fault
// "<code> - <message>". Each stamp is recorded in <DataFolder>/stamped.json (see Stamped).
// Usage: PacServer.exe [<PacEndPoint> [<ClockOffsetMinutes> [<DataFolder>]]]; defaults from PacServer.exe.config.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace PacServer
{
    static class Program
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Tempuri = "http://tempuri.org/";
        static readonly XNamespace Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
        static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        static X509Certificate2 certificate;
        static string rfcProvCertif;

        static void Main(string[] args)
        {
            string endPoint = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["PacEndPoint"];
            double offset = double.Parse(args.Length > 1 ? args[1] : ConfigurationManager.AppSettings["ClockOffsetMinutes"]);
            Stamped.Folder = Path.Combine(BaseDirectory, args.Length > 2 ? args[2] : ConfigurationManager.AppSettings["DataFolder"]);
            certificate = new X509Certificate2(Path.Combine(BaseDirectory, ConfigurationManager.AppSettings["Certificate"]),
                ConfigurationManager.AppSettings["CertificatePassword"], X509KeyStorageFlags.Exportable);
            rfcProvCertif = ConfigurationManager.AppSettings["RfcProvCertif"];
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
            string request;
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
                request = reader.ReadToEnd();
            if (request.TrimStart().StartsWith("{"))
            {
                Write(context, "application/json; charset=utf-8", Cancellation.Json(request, DateTime.Now.AddMinutes(offset)));
                return;
            }
            XElement operation = XDocument.Parse(request).Root.Element(Soap + "Body").Elements().First();

            XElement body;
            try
            {
                if (operation.Name == Tempuri + "getCurrentDateTime")
                {
                    string now = XmlConvert.ToString(DateTime.Now.AddMinutes(offset), XmlDateTimeSerializationMode.Local);
                    body = new XElement(Tempuri + "getCurrentDateTimeResponse", new XElement(Tempuri + "getCurrentDateTimeResult", now));
                }
                else if (operation.Name == Tempuri + "getStamp")
                {
                    XElement tfd = Stamp(operation.Elements().First(), DateTime.Now.AddMinutes(offset));
                    body = new XElement(Tempuri + "getStampResponse", new XElement(Tempuri + "getStampResult", new XElement(Tempuri + "TFD",
                        new XElement(Tempuri + "version", (string)tfd.Attribute("Version")),
                        new XElement(Tempuri + "UUID", (string)tfd.Attribute("UUID")),
                        new XElement(Tempuri + "FechaTimbrado", (string)tfd.Attribute("FechaTimbrado")),
                        new XElement(Tempuri + "RfcProvCertif", (string)tfd.Attribute("RfcProvCertif")),
                        new XElement(Tempuri + "selloCFD", (string)tfd.Attribute("SelloCFD")),
                        new XElement(Tempuri + "noCertificadoSAT", (string)tfd.Attribute("NoCertificadoSAT")),
                        new XElement(Tempuri + "selloSAT", (string)tfd.Attribute("SelloSAT")))));
                }
                else if (operation.Name == Tempuri + "additionalService")
                    body = new XElement(Tempuri + "additionalServiceResponse", new XElement(Tempuri + "additionalServiceResult", Stamped.AdditionalService(
                        (string)operation.Element(Tempuri + "rfc"), (string)operation.Element(Tempuri + "documentType"), (string)operation.Element(Tempuri + "request"))));
                else if ((body = Cancellation.Soap(operation, DateTime.Now.AddMinutes(offset))) == null)
                    throw new PacException("Operación no disponible: " + operation.Name.LocalName, null);
            }
            catch (PacException ex)
            {
                context.Response.StatusCode = 500;
                body = new XElement(Soap + "Fault",
                    new XElement("faultcode", "soap:Client"),
                    new XElement("faultstring", ex.Message),
                    new XElement("detail", ex.Detail));
            }

            XDocument response = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", body)));
            Write(context, "text/xml; charset=utf-8", response.ToString(SaveOptions.DisableFormatting));
        }

        static void Write(HttpListenerContext context, string contentType, string text)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Rebuilds the document from the parameter ("comprobante": cfdi:Comprobante, "retenciones":
        /// Retenciones; namespace that of its children), checks it and answers its timbre fiscal digital.
        /// </summary>
        static XElement Stamp(XElement parameter, DateTime now)
        {
            bool retenciones = parameter.Name.LocalName == "retenciones";
            XElement first = parameter.Elements().FirstOrDefault();
            if (first == null)
                throw new PacException("301 - XML mal formado", "El documento no tiene elementos.");
            XElement document = new XElement(first.Name.Namespace + (retenciones ? "Retenciones" : "Comprobante"),
                parameter.Attributes().Where(a => !a.IsNamespaceDeclaration), parameter.Elements());
            string version = (string)document.Attribute("Version");
            string sello = (string)document.Attribute("Sello");
            string fecha = (string)document.Attribute(retenciones ? "FechaExp" : "Fecha");
            string rfc = (string)document.Elements().Where(e => e.Name.LocalName == "Emisor").Select(e => e.Attribute(retenciones ? "RfcE" : "Rfc")).FirstOrDefault();
            if (version == null || sello == null || fecha == null || rfc == null || document.Attribute("Certificado") == null)
                throw new PacException("301 - XML mal formado", "Faltan Version, Sello, Certificado, fecha o RFC del emisor.");
            if (document.Descendants(Tfd + "TimbreFiscalDigital").Any())
                throw new PacException("307 - El documento contiene un timbre previo", null);

            string xslt = (retenciones ? "retenciones_" : "cadenaoriginal_") + version.Replace('.', '_') + ".xslt";
            X509Certificate2 issuer;
            try
            {
                issuer = new X509Certificate2(Convert.FromBase64String((string)document.Attribute("Certificado")));
            }
            catch (Exception ex)
            {
                throw new PacException("302 - Sello mal formado o inválido", "Certificado: " + ex.Message);
            }
            // This stub checks only that the seal matches the original string and the certificate
            // embedded in the document. It does not check whether that certificate is valid at the
            // document's date, whether it has been revoked, whether the SAT issued it, or whether
            // it belongs to the issuer's RFC, all of which a PAC checks under the SAT's validation
            // rules before stamping.
            if (!Verify(issuer, OriginalString(xslt, document), sello))
                throw new PacException("302 - Sello mal formado o inválido", "El sello no corresponde a la cadena original (" + xslt + ") y al certificado del documento.");

            DateTime issued = DateTime.Parse(fecha, CultureInfo.InvariantCulture);
            if (issued > now || issued < now.AddHours(-72))
                throw new PacException("401 - Fecha y hora de generación fuera de rango", "Fecha " + fecha + ", hora del PAC " + now.ToString("s"));

            XElement tfd = new XElement(Tfd + "TimbreFiscalDigital",
                new XAttribute(XNamespace.Xmlns + "tfd", Tfd),
                new XAttribute("Version", "1.1"),
                new XAttribute("UUID", Guid.NewGuid().ToString().ToUpperInvariant()),
                new XAttribute("FechaTimbrado", now.ToString("yyyy-MM-ddTHH:mm:ss")),
                new XAttribute("RfcProvCertif", rfcProvCertif),
                new XAttribute("SelloCFD", sello),
                new XAttribute("NoCertificadoSAT", Encoding.ASCII.GetString(certificate.GetSerialNumber().Reverse().ToArray())));
            tfd.Add(new XAttribute("SelloSAT", Sign(OriginalString("cadenaoriginal_TFD_1_1.xslt", tfd))));

            Stamped.Add(new Stamped
            {
                UUID = (string)tfd.Attribute("UUID"),
                RfcEmisor = rfc,
                Fecha = fecha,
                FechaTimbrado = (string)tfd.Attribute("FechaTimbrado"),
                Tipo = retenciones ? "Retenciones" : (string)document.Attribute("TipoDeComprobante"),
                Estado = "Vigente",
                RfcReceptor = document.Descendants().Where(e => e.Name.LocalName == "Receptor" || e.Name.LocalName == "Nacional")
                    .Select(e => (string)e.Attribute(retenciones ? "RfcR" : "Rfc")).LastOrDefault(r => r != null),
                Relacionados = document.Descendants().Where(e => e.Name.LocalName == "CfdiRelacionado").Select(e => (string)e.Attribute("UUID")).ToList()
            });
            return tfd;
        }

        static readonly Dictionary<string, XslCompiledTransform> transforms = new Dictionary<string, XslCompiledTransform>();

        /// <summary>The original string of the document by the XSLT of that name (folder xslt beside the program).</summary>
        static string OriginalString(string xslt, XElement document)
        {
            XslCompiledTransform transform;
            if (!transforms.TryGetValue(xslt, out transform))
            {
                string path = Path.Combine(BaseDirectory, "xslt", xslt);
                if (!File.Exists(path))
                    throw new PacException("301 - XML mal formado", "Versión no soportada: " + xslt);
                transform = new XslCompiledTransform();
                transform.Load(path);
                transforms[xslt] = transform;
            }
            StringWriter writer = new StringWriter();
            transform.Transform(document.CreateReader(), null, writer);
            return writer.ToString().Trim();
        }

        static bool Verify(X509Certificate2 issuer, string originalString, string sello)
        {
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(((RSA)issuer.PublicKey.Key).ExportParameters(false));
                return rsa.VerifyData(Encoding.UTF8.GetBytes(originalString), SHA256.Create(), Convert.FromBase64String(sello));
            }
            catch (FormatException)
            {
                return false;
            }
        }

        static string Sign(string originalString)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(((RSA)certificate.PrivateKey).ExportParameters(true));
            return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(originalString), SHA256.Create()));
        }
    }

    /// <summary>An error the client reads from the fault: "<code> - <message>", with a detail.</summary>
    class PacException : Exception
    {
        public readonly string Detail;

        public PacException(string message, string detail) : base(message)
        {
            Detail = detail;
        }
    }
}
