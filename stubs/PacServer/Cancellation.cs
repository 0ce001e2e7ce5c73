// Stand-in for the PAC's cancellation services (not part of this project), answered from its record
// of what it stamped (Stamped): the JSON service (PACParams10 in, PACResponce10 out) by PACDocumentType,
// and the SOAP operations of the CFDI and withholding cancellation clients (namespace http://tempuri.org/).
// A cancellation's signature (XML-DSig, enveloped) is checked against the certificate inside it; a UUID
// is cancelled only when this PAC stamped it for the requesting RFC (else EstatusUUID 205).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PacServer
{
    static class Cancellation
    {
        static readonly XNamespace Tempuri = "http://tempuri.org/";
        static readonly XNamespace Cancelacfd = "http://cancelacfd.sat.gob.mx";
        static readonly XNamespace Consulta = "http://schemas.datacontract.org/2004/07/Sat.Cfdi.Negocio.ConsultaCfdi.Servicio";
        const string Dsig = "http://www.w3.org/2000/09/xmldsig#";
        const string RetencionesNamespace = "http://www.sat.gob.mx/esquemas/retencionpago/1";
        static readonly string[] Genericos = { "XAXX010101000", "XEXX010101000" };

        /// <summary>The JSON service: the answer to a PACParams10 request, SUCCESS with its result or FAIL with the error.</summary>
        public static string Json(string request, DateTime now)
        {
            JObject parameters = JObject.Parse(request);
            string type = (string)parameters["PACDocumentType"], xml = (string)parameters["Body"]?["XmlString"];
            var response = new JObject { ["ResultType"] = "SUCCESS", ["ErrorMessages"] = new JArray() };
            try
            {
                string responseType, value;
                switch (type)
                {
                    case "CFDI_3_3_CANCELACION":
                    case "CFDI_CANCELACION":
                    case "CFDI_RETENCIONES_1_0_CANCELACION":
                    case "CFDI_RETENCIONES_CANCELACION":
                        responseType = "ACUSE_CANCELACION";
                        value = Cancel(xml, now).ToString(SaveOptions.DisableFormatting);
                        break;
                    case "CFDI_3_3_CANCELACION_CONSULTA_CFDI":
                        responseType = "CANCELACION_CONSULTA_CFDI_RESULT";
                        value = State(Read(xml)).ToString(SaveOptions.DisableFormatting);
                        break;
                    case "CFDI_3_3_CANCELACION_OBTENER_PETICIONES_PENDIENTES":
                        responseType = "OBTENER_PETICIONES_PENDIENTES_RESULT";
                        value = Pending(Read(xml)).ToString(SaveOptions.DisableFormatting);
                        break;
                    case "CFDI_3_3_CANCELACION_PROCESAR_RESPUESTA":
                        responseType = "PROCESAR_RESPUESTA_RESULT";
                        value = Answer(xml, now).ToString(SaveOptions.DisableFormatting);
                        break;
                    case "CFDI_3_3_CANCELACION_CFDI_RELACIONADO":
                        responseType = "CONSULTA_CFDI_RESULT";
                        CheckSignature(xml);
                        value = Related(Read(xml)).ToString(SaveOptions.DisableFormatting);
                        break;
                    default:
                        throw new PacException("301 - XML mal formado", "Servicio no disponible: " + type);
                }
                response["ResponseList"] = new JArray(new JObject { ["ResponseType"] = responseType, ["ResponseValue"] = value });
            }
            catch (PacException ex)
            {
                string[] parts = ex.Message.Split(new[] { " - " }, 2, StringSplitOptions.None);
                response["ResultType"] = "FAIL";
                response["ResponseList"] = new JArray();
                response["ErrorMessages"] = new JArray(new JObject { ["Code"] = parts[0], ["Message"] = parts[parts.Length - 1], ["Detail"] = ex.Detail });
            }
            return response.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>The SOAP cancellation operations; null for any other operation.</summary>
        public static XElement Soap(XElement operation, DateTime now)
        {
            switch (operation.Name.LocalName)
            {
                case "getNamespaces":
                    return new XElement(Tempuri + "getNamespacesResponse", new XElement(Tempuri + "getNamespacesResult",
                        new XElement(Tempuri + "AcuseNamespace", RetencionesNamespace), new XElement(Tempuri + "CancelacionNamespace", RetencionesNamespace)));
                case "CancelaCFDSignature":
                    // The withholding client declares ResultadoCancelacion{Acuse}; the CFDI client the Acuse itself.
                    string signed = (string)operation.Element(Tempuri + "xmlSigned");
                    XElement acuse = ProxyAcuse(Cancel(signed, now));
                    bool retenciones = XElement.Parse(signed).Name.Namespace != Cancelacfd;
                    return new XElement(Tempuri + "CancelaCFDSignatureResponse", new XElement(Tempuri + "CancelaCFDSignatureResult",
                        retenciones ? (object)new XElement(Tempuri + "Acuse", acuse.Attributes(), acuse.Elements()) : new object[] { acuse.Attributes(), acuse.Elements() }));
                case "ConsultaFolioCancelacion":
                    string rfc = (string)operation.Element(Tempuri + "rfc"), folio = (string)operation.Element(Tempuri + "seguimiento")?.Element(Tempuri + "Folio");
                    Stamped record = Stamped.All().FirstOrDefault(s => Same(s.UUID, folio) && s.RfcEmisor == rfc && s.Tipo == "Retenciones" && s.Estado == "Cancelado");
                    XElement result = new XElement(Tempuri + "ConsultaFolioCancelacionResult");
                    if (record != null)
                        result.Add(new XElement(Tempuri + "Acuse", new XAttribute("Fecha", record.FechaCancelacion ?? ""), new XAttribute("RfcEmisor", rfc),
                            new XElement(Tempuri + "Folios", new XElement(Tempuri + "UUID", record.UUID), new XElement(Tempuri + "EstatusUUID", "201"))));
                    return new XElement(Tempuri + "ConsultaFolioCancelacionResponse", result);
                default:
                    return null;
            }
        }

        /// <summary>An acuse in the SOAP clients' namespace.</summary>
        static XElement ProxyAcuse(XElement acuse)
        {
            return new XElement(Tempuri + "Acuse", acuse.Attributes().Where(a => !a.IsNamespaceDeclaration),
                acuse.Elements(Cancelacfd + "Folios").Select(f => new XElement(Tempuri + "Folios", f.Elements().Select(e => new XElement(Tempuri + e.Name.LocalName, e.Value)))));
        }

        /// <summary>
        /// Cancels the folios of a signed request (CFDI 3.3: Folios/UUID; CFDI 4.0 and withholdings 2.0:
        /// Folios/Folio@UUID) and answers SAT's acuse: per folio 201 (cancelled, or sent to the receiver
        /// for acceptance), 202 (asked before) or 205 (not stamped here for that RFC).
        /// </summary>
        static XElement Cancel(string xml, DateTime now)
        {
            XElement request = CheckSignature(xml);
            string rfc = (string)request.Attribute("RfcEmisor");
            List<Stamped> all = Stamped.All();
            XElement acuse = new XElement(Cancelacfd + "Acuse", new XAttribute("Fecha", now.ToString("s")), new XAttribute("RfcEmisor", rfc ?? ""));
            foreach (XElement folio in request.Elements().Where(e => e.Name.LocalName == "Folios"))
            {
                XElement folioElement = folio.Elements().FirstOrDefault(e => e.Name.LocalName == "Folio");
                string uuid = folioElement != null ? (string)folioElement.Attribute("UUID") : (string)folio.Elements().FirstOrDefault(e => e.Name.LocalName == "UUID");
                Stamped record = all.FirstOrDefault(s => Same(s.UUID, uuid) && s.RfcEmisor == rfc);
                string code;
                if (record == null)
                    code = "205";
                else if (record.Estado == "Cancelado" || record.EstatusCancelacion == "En proceso")
                    code = "202";
                else
                {
                    code = "201";
                    record.FechaCancelacion = now.ToString("s");
                    // SAT's rule, simplified: a receiver other than the public has to accept once a day has passed.
                    if (!Genericos.Contains(record.RfcReceptor) && DateTime.Parse(record.FechaTimbrado) < now.AddHours(-24))
                        record.EstatusCancelacion = "En proceso";
                    else
                    {
                        record.Estado = "Cancelado";
                        record.EstatusCancelacion = "Cancelado sin aceptación";
                    }
                }
                acuse.Add(new XElement(Cancelacfd + "Folios", new XElement(Cancelacfd + "UUID", uuid), new XElement(Cancelacfd + "EstatusUUID", code)));
            }
            Stamped.Save(all);
            return acuse;
        }

        /// <summary>The state of the UUID of the query (elements id, and re: issuer's RFC), as SAT's ConsultaCFDI answers it.</summary>
        static XElement State(XElement query)
        {
            string uuid = Value(query, "id"), re = Value(query, "re");
            Stamped record = Stamped.All().FirstOrDefault(s => Same(s.UUID, uuid) && (re == null || s.RfcEmisor == re));
            XElement result = new XElement("Acuse", new XAttribute(XNamespace.Xmlns + "a", Consulta), new XAttribute(XNamespace.Xmlns + "i", XmlSchemaInstance));
            if (record == null)
                return Add(result, "N - 602: Comprobante no encontrado.", "", "", "");
            bool acceptance = !Genericos.Contains(record.RfcReceptor);
            return Add(result, "S - Comprobante obtenido satisfactoriamente.",
                record.Estado != "Vigente" || record.EstatusCancelacion == "En proceso" ? "No cancelable" : acceptance ? "Cancelable con aceptación" : "Cancelable sin aceptación",
                record.Estado, record.EstatusCancelacion ?? "");
        }

        static readonly XNamespace XmlSchemaInstance = "http://www.w3.org/2001/XMLSchema-instance";

        static XElement Add(XElement result, string codigo, string esCancelable, string estado, string estatusCancelacion)
        {
            result.Add(new XElement(Consulta + "CodigoEstatus", codigo), new XElement(Consulta + "EsCancelable", esCancelable),
                new XElement(Consulta + "Estado", estado), new XElement(Consulta + "EstatusCancelacion", estatusCancelacion));
            return result;
        }

        /// <summary>The UUIDs whose cancellation waits for the receiver (RfcReceptor of the request): 1100, or 1101 when none.</summary>
        static XElement Pending(XElement request)
        {
            string rfc = Value(request, "RfcReceptor");
            var uuids = Stamped.All().Where(s => s.RfcReceptor == rfc && s.EstatusCancelacion == "En proceso").Select(s => s.UUID).ToList();
            return new XElement("ObtenerPeticionesPendientesResult", new XAttribute("CodEstatus", uuids.Count > 0 ? "1100" : "1101"),
                new XAttribute("RfcReceptor", rfc ?? ""), uuids.Select(u => new XElement("UUID", u)));
        }

        /// <summary>
        /// The receiver's signed answers (Folios: UUID, Respuesta "Aceptacion" or "Rechazo"): 1000 when the
        /// request waited for it (cancelled, or refused), 1001 when there is none for that UUID and receiver.
        /// </summary>
        static XElement Answer(string xml, DateTime now)
        {
            XElement request = CheckSignature(xml);
            string rfc = (string)request.Attribute("RfcReceptor");
            List<Stamped> all = Stamped.All();
            XElement acuse = new XElement("AcuseAceptacionRechazo", new XAttribute("RfcReceptor", rfc ?? ""), new XAttribute("Fecha", now.ToString("s")));
            foreach (XElement folio in request.Elements().Where(e => e.Name.LocalName == "Folios"))
            {
                string uuid = Value(folio, "UUID"), answer = Value(folio, "Respuesta");
                Stamped record = all.FirstOrDefault(s => Same(s.UUID, uuid) && s.RfcReceptor == rfc && s.EstatusCancelacion == "En proceso");
                if (record != null && answer == "Aceptacion")
                {
                    record.Estado = "Cancelado";
                    record.EstatusCancelacion = "Cancelado con aceptación";
                }
                else if (record != null)
                    record.EstatusCancelacion = "Solicitud rechazada";
                acuse.Add(new XElement("Folios", new XElement("UUID", uuid), new XElement("EstatusUUID", record != null ? "1000" : "1001"), new XElement("Respuesta", answer)));
            }
            Stamped.Save(all);
            return acuse;
        }

        /// <summary>The documents related to the UUID (Uuid of the request): those it relates to and those relating to it.</summary>
        static XElement Related(XElement request)
        {
            string uuid = Value(request, "Uuid");
            List<Stamped> all = Stamped.All();
            Stamped record = all.FirstOrDefault(s => Same(s.UUID, uuid));
            var padres = all.Where(s => s.Relacionados != null && s.Relacionados.Any(r => Same(r, uuid))).ToList();
            var hijos = record?.Relacionados?.Select(r => all.FirstOrDefault(s => Same(s.UUID, r)) ?? new Stamped { UUID = r }).ToList() ?? new List<Stamped>();
            string resultado = record == null ? "Clave: 2002 El folio fiscal no existe." : padres.Count + hijos.Count > 0
                ? "Clave: 2000 Existen cfdi relacionados al folio fiscal." : "Clave: 2001 El folio fiscal no tiene cfdi relacionados.";
            Func<string, Stamped, XElement> item = (name, s) => new XElement(name, new XAttribute("Uuid", s.UUID), new XAttribute("RfcEmisor", s.RfcEmisor ?? ""), new XAttribute("RfcReceptor", s.RfcReceptor ?? ""));
            return new XElement("ConsultaRelacionados", new XAttribute("Uuid", uuid ?? ""), new XAttribute("Resultado", resultado),
                new XElement("UuidsRelacionadosPadres", padres.Select(s => item("Padre", s))),
                new XElement("UuidsRelacionadosHijos", hijos.Select(s => item("Hijo", s))));
        }

        /// <summary>The request, after checking its XML signature against the certificate it carries (302 when it does not hold).</summary>
        static XElement CheckSignature(string xml)
        {
            // Whitespace between elements is not kept: the client sends some requests indented after signing them.
            XmlDocument document = new XmlDocument();
            try
            {
                document.LoadXml(xml);
            }
            catch (Exception ex)
            {
                throw new PacException("301 - XML mal formado", ex.Message);
            }
            XmlElement signature = document.GetElementsByTagName("Signature", Dsig).OfType<XmlElement>().FirstOrDefault();
            XmlElement certificate = signature?.GetElementsByTagName("X509Certificate", Dsig).OfType<XmlElement>().FirstOrDefault();
            if (certificate == null)
                throw new PacException("302 - Sello mal formado o inválido", "La petición no trae firma con certificado.");
            SignedXml signed = new SignedXml(document);
            signed.LoadXml(signature);
            if (!signed.CheckSignature(new X509Certificate2(Convert.FromBase64String(certificate.InnerText)), true))
                throw new PacException("302 - Sello mal formado o inválido", "La firma no corresponde a la petición y al certificado que trae.");
            return XElement.Parse(xml);
        }

        /// <summary>A request of a query, read as it is (not signed).</summary>
        static XElement Read(string xml)
        {
            try
            {
                return XElement.Parse(xml);
            }
            catch (Exception ex)
            {
                throw new PacException("301 - XML mal formado", ex.Message);
            }
        }

        /// <summary>The value of the attribute or element of that name (any namespace, any case) in the element or below it.</summary>
        static string Value(XElement element, string name)
        {
            return element.DescendantsAndSelf().SelectMany(e => e.Attributes().Where(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)).Select(a => a.Value)
                .Concat(e.Elements().Where(c => string.Equals(c.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)).Select(c => c.Value))).FirstOrDefault();
        }

        static bool Same(string a, string b) => a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
