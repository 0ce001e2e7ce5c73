// Stand-in for the application server's DSLCommon library (not part of this project):
// the fiscal document models (CFDI, CFD, electronic accounting, digital documents, cancellation
// and its XML signature), with the members this project uses.
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace DSLCommon.CFDI
{
    /// <summary>
    /// A CFDI (4.0): the attributes and elements the services read by name, every other attribute
    /// and element kept as it came.
    /// </summary>
    [XmlRoot(Namespace = Namespaces.Cfd4), XmlType(Namespace = Namespaces.Cfd4)]
    public class Comprobante : Interface.IDocumentBase
    {
        [XmlAttribute("Version")] public string version;
        [XmlAttribute("Serie")] public string serie;
        [XmlAttribute("Folio")] public string folio;
        [XmlAttribute("Fecha", DataType = "dateTime")] public DateTime fecha;
        [XmlAttribute("Sello")] public string sello;
        [XmlAttribute("NoCertificado")] public string noCertificado;
        [XmlAttribute("Certificado")] public string certificado;
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr;
        [XmlElement] public ComprobanteEmisor Emisor;
        [XmlAnyElement] public XmlElement[] Any;
        [XmlElement] public ComprobanteComplemento Complemento;
        [XmlElement] public ComprobanteAddenda Addenda;
    }

    [XmlType(Namespace = Namespaces.Cfd4)]
    public class ComprobanteEmisor
    {
        [XmlAttribute("Rfc")] public string rfc;
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr;
    }

    [XmlType(Namespace = Namespaces.Cfd4)]
    public class ComprobanteComplemento { [XmlAnyElement] public XmlElement[] Any; }

    [XmlType(Namespace = Namespaces.Cfd4)]
    public class ComprobanteAddenda { [XmlAnyElement] public XmlElement[] Any; }

    /// <summary>The timbre fiscal digital (1.1) that the PAC adds to a stamped document.</summary>
    [XmlRoot(Namespace = Namespaces.Tfd), XmlType(Namespace = Namespaces.Tfd)]
    public class TimbreFiscalDigital
    {
        [XmlAttribute("Version")] public string version;
        [XmlAttribute] public string UUID;
        [XmlAttribute(DataType = "dateTime")] public DateTime FechaTimbrado;
        [XmlAttribute] public string RfcProvCertif;
        [XmlAttribute("SelloCFD")] public string selloCFD;
        [XmlAttribute("NoCertificadoSAT")] public string noCertificadoSAT;
        [XmlAttribute("SelloSAT")] public string selloSAT;
    }

    public static class Namespaces
    {
        public const string Cfd4 = "http://www.sat.gob.mx/cfd/4", Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital",
            Retenciones = "http://www.sat.gob.mx/esquemas/retencionpago/2";
    }

    /// <summary>
    /// An electronic accounting document (SAT's "Contabilidad electrónica"): the root's attributes,
    /// its seal among them, and its elements as they are read.
    /// </summary>
    public abstract class AccountingDocument
    {
        [XmlAttribute] public string Version;
        [XmlAttribute] public string RFC;
        [XmlAttribute] public string Mes;
        [XmlAttribute] public string Anio;
        [XmlAttribute] public string noCertificado;
        [XmlAttribute] public string Sello;
        [XmlAttribute] public string Certificado;
        [XmlAnyElement] public XmlElement[] Any;
    }

    /// <summary>A request's attributes (pólizas and auxiliaries): type of request, order or procedure number.</summary>
    public abstract class AccountingRequest : AccountingDocument
    {
        [XmlAttribute] public string TipoSolicitud;
        [XmlAttribute] public string NumOrden;
        [XmlAttribute] public string NumTramite;
    }

    [XmlRoot("Polizas", Namespace = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/PolizasPeriodo")]
    public class PolizasSACI_1_3 : AccountingRequest { }

    [XmlRoot("Balanza", Namespace = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/BalanzaComprobacion")]
    public class BalanzaSACI_1_3 : AccountingDocument
    {
        [XmlAttribute] public string TipoEnvio;
        [XmlAttribute] public string FechaModBal;
    }

    [XmlRoot("Catalogo", Namespace = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/CatalogoCuentas")]
    public class CatalogoSACI_1_3 : AccountingDocument { }

    [XmlRoot("AuxiliarCtas", Namespace = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarCtas")]
    public class AuxiliarCtasSACI_1_3 : AccountingRequest { }

    [XmlRoot("RepAuxFol", Namespace = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarFolios")]
    public class RepAuxFolSACI_1_3 : AccountingRequest { }

    public class Polizas_1_1 : AccountingDocument { }
    public class Balanza_1_1 : AccountingDocument { }
    public class Catalogo_1_1 : AccountingDocument { }
    public class AuxiliarCtas : AccountingDocument { }
    public class RepAuxFol : AccountingDocument { }

    public class DoctoDigital_1_0
    {
        public DoctoDigitalEmisor Emisor;
        [XmlAttribute] public string NumCert;
        [XmlAttribute] public string Firma;
        [XmlAttribute] public string Cert;
    }

    public class DoctoDigitalEmisor
    {
        [XmlAttribute] public string ERFC;
        public DoctoDigitalRepresentanteLegal ERepresentanteLegal;
    }

    public class DoctoDigitalRepresentanteLegal { [XmlAttribute] public string ERFCRep; }

    /// <summary>A withholding document (2.0), kept as it came.</summary>
    [XmlRoot(Namespace = Namespaces.Retenciones)]
    public class Retenciones
    {
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr;
        [XmlAnyElement] public XmlElement[] Any;
    }

    public static class CancelacionNamespaces
    {
        public const string Cancelacion = "http://cancelacfd.sat.gob.mx", XmlDsig = "http://www.w3.org/2000/09/xmldsig#";
    }

    /// <summary>The acknowledgement of a cancellation (SAT's Acuse): per folio its UUID and status code.</summary>
    public class Acuse
    {
        [XmlAttribute] public string Fecha;
        [XmlAttribute] public string RfcEmisor;
        [XmlElement("Folios")] public AcuseFolios[] Folios;
    }

    public class AcuseFolios
    {
        public string UUID;
        public string EstatusUUID;
    }

    public class ResultadoCancelacion { public Acuse Acuse; }
    public class ResultadoConsultaFolio { public Acuse Acuse; }

    /// <summary>A cancellation request (SAT's, namespace http://cancelacfd.sat.gob.mx) with its XML signature.</summary>
    [XmlRoot(Namespace = CancelacionNamespaces.Cancelacion), XmlType(Namespace = CancelacionNamespaces.Cancelacion)]
    public class Cancelacion
    {
        [XmlAttribute] public string RfcEmisor;
        [XmlAttribute] public DateTime Fecha;
        [XmlElement("Folios")] public CancelacionFolios[] Folios;
        [XmlElement(Namespace = CancelacionNamespaces.XmlDsig)] public SignatureType Signature;
    }

    [XmlType(Namespace = CancelacionNamespaces.Cancelacion)]
    public class CancelacionFolios { public string UUID; }

    [XmlType(Namespace = CancelacionNamespaces.XmlDsig)]
    public class SignatureType
    {
        public SignedInfoType SignedInfo;
        public byte[] SignatureValue;
        public KeyInfoType KeyInfo;
    }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)]
    public class SignedInfoType
    {
        public CanonicalizationMethodType CanonicalizationMethod;
        public SignatureMethodType SignatureMethod;
        public ReferenceType Reference;
    }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)] public class CanonicalizationMethodType { [XmlAttribute] public string Algorithm; }
    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)] public class SignatureMethodType { [XmlAttribute] public string Algorithm; }
    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)] public class DigestMethodType { [XmlAttribute] public string Algorithm; }
    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)] public class TransformType { [XmlAttribute] public string Algorithm; }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)]
    public class ReferenceType
    {
        [XmlAttribute] public string URI;
        [XmlArrayItem("Transform")] public TransformType[] Transforms;
        public DigestMethodType DigestMethod;
        public byte[] DigestValue;
    }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)]
    public class KeyInfoType { public X509DataType X509Data; }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)]
    public class X509DataType
    {
        public X509IssuerSerialType X509IssuerSerial;
        public byte[] X509Certificate;
    }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)]
    public class X509IssuerSerialType
    {
        public string X509IssuerName;
        public string X509SerialNumber;
    }
}

namespace DSLCommon.CFDI40
{
    /// <summary>A cancellation request under CFDI 4.0 rules (folio, reason, substitute) with its XML signature.</summary>
    [XmlRoot(Namespace = CFDI.CancelacionNamespaces.Cancelacion), XmlType(Namespace = CFDI.CancelacionNamespaces.Cancelacion)]
    public class Cancelacion
    {
        [XmlAttribute] public string RfcEmisor;
        [XmlAttribute] public DateTime Fecha;
        [XmlElement("Folios")] public List<CancelacionFolios> Folios;
        [XmlElement(Namespace = CFDI.CancelacionNamespaces.XmlDsig)] public SignatureType Signature;
    }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.Cancelacion)]
    public class CancelacionFolios { public CancelacionFolio Folio; }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.Cancelacion)]
    public class CancelacionFolio
    {
        [XmlAttribute] public string UUID;
        [XmlAttribute] public string Motivo;
        [XmlAttribute] public string FolioSustitucion;
    }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)]
    public class SignatureType
    {
        public SignedInfoType SignedInfo;
        public byte[] SignatureValue;
        public KeyInfoType KeyInfo;
    }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)]
    public class SignedInfoType
    {
        public CanonicalizationMethodType CanonicalizationMethod;
        public SignatureMethodType SignatureMethod;
        public ReferenceType Reference;
    }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)] public class CanonicalizationMethodType { [XmlAttribute] public string Algorithm; }
    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)] public class SignatureMethodType { [XmlAttribute] public string Algorithm; }
    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)] public class DigestMethodType { [XmlAttribute] public string Algorithm; }
    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)] public class TransformType { [XmlAttribute] public string Algorithm; }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)]
    public class ReferenceType
    {
        [XmlAttribute] public string URI;
        [XmlArrayItem("Transform")] public TransformType[] Transforms;
        public DigestMethodType DigestMethod;
        public byte[] DigestValue;
    }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)]
    public class KeyInfoType { public X509DataType X509Data; }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)]
    public class X509DataType
    {
        public X509IssuerSerialType X509IssuerSerial;
        public byte[] X509Certificate;
    }

    [XmlType(Namespace = CFDI.CancelacionNamespaces.XmlDsig)]
    public class X509IssuerSerialType
    {
        public string X509IssuerName;
        public string X509SerialNumber;
    }
}

namespace DSLCommon.CFD
{
    /// <summary>A CFD (2.x), the attributes and elements the services read.</summary>
    [XmlRoot(Namespace = Cfd2), XmlType(Namespace = Cfd2)]
    public class Comprobante
    {
        public const string Cfd2 = "http://www.sat.gob.mx/cfd/2";

        [XmlAttribute] public string version;
        [XmlAttribute] public string serie;
        [XmlAttribute] public string folio;
        [XmlAttribute] public DateTime fecha;
        [XmlAttribute] public string sello;
        [XmlAttribute] public string noCertificado;
        [XmlAttribute] public string certificado;
        public ComprobanteEmisor Emisor;
        public ComprobanteAddenda Addenda;
    }

    [XmlType(Namespace = Comprobante.Cfd2)]
    public class ComprobanteEmisor { [XmlAttribute] public string rfc; }
    [XmlType(Namespace = Comprobante.Cfd2)]
    public class ComprobanteAddenda { [XmlAnyElement] public XmlElement[] Any; }
}

namespace DSLCommon.PAC
{
    public class Cancelacion
    {
        [XmlAttribute] public string RfcEmisor;
        [XmlAttribute] public DateTime Fecha;
        [XmlElement("Folios")] public CancelacionFolios[] Folios;
        public string SelloEmisor;
    }

    public class CancelacionFolios { public string UUID; }
}

namespace DSLCommon.PAC40
{
    /// <summary>A folio to cancel under CFDI 4.0 rules, sent as XML in a request parameter.</summary>
    public class Folio
    {
        [XmlAttribute] public string UUID;
        [XmlAttribute] public string Motivo;
        [XmlAttribute] public string FolioSustitucion;
    }
}

namespace DSLCommon.Interface
{
    /// <summary>A fiscal document model read from XML.</summary>
    public interface IDocumentBase { }
}
