// Stand-in for the application server's DSLCommon library (not part of this project):
// certificates, accounting extras and the serializers of the fiscal documents.
using System;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using TimeZone = SaciEntities.Etc.TimeZone;

namespace DSLCommon
{
    public class Certificado
    {
        public string LlavePrivada { get; set; }
        public string LlavePublica { get; set; }
        public CertificateInformation CertificateInf { get; set; }
    }

    /// <summary>A SAT public certificate: its data and whether it is a CSD (seal) or a FIEL.</summary>
    public class CertificadoPublico
    {
        public string LlavePublica { get; set; }
        public CertificateInformation CertificateInf { get; set; }
        public CertificateSATType CertificateSATType { get; set; }
    }

    public class CertificateInformation
    {
        public string SerialNumber { get; set; }
        public bool IsTestingCertificate { get; set; }
    }

    public enum CertificateSATType
    {
        Certificado,
        Sello
    }

    /// <summary>A certificate check: its errors, and the PFX built from certificate and key.</summary>
    public class ValidateCerResponse : ValidateXMLResponse
    {
        public byte[] PFX { get; set; }
    }

    /// <summary>A check of a public certificate against SAT: its errors, and the certificate found.</summary>
    public class ValidatePublicCerResponse : ValidateXMLResponse
    {
        public string CertificadoPublico { get; set; }
    }

    public class AdditionalAccounting
    {
    }

    public class AdditionalDoctoDigital
    {
        public string EmisionDate { get; set; }
    }

    public class AdditionalNominas
    {
    }

    public class AdditionalRetenciones
    {
        public string ClaveDescripcion { get; set; }
    }

    /// <summary>The XML text of the fiscal documents, with their dates in the company's time zone.</summary>
    public static class FiscalDocumentSerializer
    {
        public static string SerializeComprobante(CFDI.Comprobante document, TimeZone timeZone) => Serializer.SerializeObjectAddingNamespace(document, CFDI.Namespaces.Cfd4, "cfdi");
        public static string SerializeComprobante(CFD.Comprobante document, TimeZone timeZone) => Serializer.SerializeObject(document);

        /// <summary>
        /// The timbre fiscal digital 1.1 (tfd:TimbreFiscalDigital) of any timbre model: its members
        /// of the timbre's attribute names, whatever their case.
        /// </summary>
        public static string SerializeTimbreFiscalDigital<T>(T timbre, TimeZone timeZone)
        {
            XNamespace tfd = CFDI.Namespaces.Tfd, xsi = "http://www.w3.org/2001/XMLSchema-instance";
            var element = new XElement(tfd + "TimbreFiscalDigital", new XAttribute(XNamespace.Xmlns + "tfd", tfd.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "xsi", xsi.NamespaceName),
                new XAttribute(xsi + "schemaLocation", tfd.NamespaceName + " TimbreFiscalDigitalv11.xsd"));
            foreach (string name in new[] { "Version", "UUID", "FechaTimbrado", "RfcProvCertif", "SelloCFD", "NoCertificadoSAT", "SelloSAT" })
            {
                var field = typeof(T).GetFields().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                object value = field?.GetValue(timbre);
                if (value != null)
                    element.Add(new XAttribute(name, value is DateTime date ? date.ToString("yyyy-MM-ddTHH:mm:ss") : value.ToString()));
            }
            return element.ToString(SaveOptions.DisableFormatting);
        }

        public static string SerializeDoctoDigital_1_0(CFDI.DoctoDigital_1_0 document, TimeZone timeZone) => Serializer.SerializeObject(document);
        public static string SerializeAccounting(CFDI.Polizas_1_1 document, TimeZone timeZone) => throw new NotImplementedException();
        public static string SerializeAccounting_1_3(CFDI.PolizasSACI_1_3 document, TimeZone timeZone) => SerializeAccountingDocument(document, "PLZ");
        public static string SerializeBriefAccounting(CFDI.Balanza_1_1 document, TimeZone timeZone) => throw new NotImplementedException();
        public static string SerializeBriefAccounting_1_3(CFDI.BalanzaSACI_1_3 document, TimeZone timeZone) => SerializeAccountingDocument(document, "BCE");
        public static string SerializeAccountingCatalog(CFDI.Catalogo_1_1 document, TimeZone timeZone) => throw new NotImplementedException();
        public static string SerializeAccountingCatalog_1_3(CFDI.CatalogoSACI_1_3 document, TimeZone timeZone) => SerializeAccountingDocument(document, "catalogocuentas");
        public static string SerializeAuxiliarCtas(CFDI.AuxiliarCtas document, TimeZone timeZone) => throw new NotImplementedException();
        public static string SerializeAuxiliarCtas_1_3(CFDI.AuxiliarCtasSACI_1_3 document, TimeZone timeZone) => SerializeAccountingDocument(document, "AuxiliarCtas");
        public static string SerializeAuxiliarFolios(CFDI.RepAuxFol document, TimeZone timeZone) => throw new NotImplementedException();
        public static string SerializeAuxiliarFolios_1_3(CFDI.RepAuxFolSACI_1_3 document, TimeZone timeZone) => SerializeAccountingDocument(document, "RepAux");

        /// <summary>The document moved from the schema of rootElement to targetNamespace.</summary>
        public static T TransformXmlDoc<T>(T document, string rootElement, string targetNamespace)
        {
            string xml = Regex.Replace(Serializer.SerializeObject(document), "(https?://)?" + Regex.Escape(rootElement), targetNamespace);
            return Serializer.DeserializeObject<T>(xml);
        }

        /// <summary>An accounting document in its namespace (that of its XmlRoot), declared with the prefix SAT gives it.</summary>
        private static string SerializeAccountingDocument<T>(T document, string prefix) where T : CFDI.AccountingDocument
        {
            string nameSpace = ((XmlRootAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(XmlRootAttribute))).Namespace;
            return Serializer.SerializeObjectAddingNamespace(document, nameSpace, prefix);
        }
    }
}

namespace DSLCommon.Add
{
    public static class Type
    {
        /// <summary>The document type name the SQL store uses for a request's document type.</summary>
        public static string getSQLDoctoType(string documentType)
        {
            string type = (documentType ?? "").ToLowerInvariant();
            return type.StartsWith("retencion") ? "Retenciones" : type.StartsWith("nomina") ? "Nominas" : "Comprobantes";
        }
    }
}
