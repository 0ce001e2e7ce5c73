/*
 * Plain data types used by validation: two root tag name constants, a node list paired with the
 * root name it came from, and the basic fields read from a comprobante. None of these types has
 * behaviour of its own.
 */
using DSLCommon;
using System;
namespace CFDStamp.Implement.Validation
{
    public class ValidRootTagNames
    {
        public const string kComprobante = "Comprobante";
        public const string kRetenciones = "Retenciones";
    }

    public class XMLNodesInformation
    {
        public System.Xml.XmlNodeList elemList = null;
        public string RootTagName = "";
    }

    public class ComprobanteBasicInfo
    {
        public DateTime FechaComprobante;//Fecha
        public string RFCEmisor = "";//Emisor/rfc
        public string RFCReceptor = "";//Receptor/rfc
        public string Version = "";//version tambien puede venir como attr(Version)
        public string Certificado = "";
        public string NoCertificado = "";
        public string Sello = "";
        public string Serie = "";
        public string Folio = "";
        public string NoAprobacion = "";
        public string AnoAprobacion = "";
        /// <summary>
        /// When true, and Code_7_1 is configured as "false", ValidateFormatAndStructure reports
        /// schema errors as a single OK result instead.
        /// </summary>
        public bool ComplementoRegistroFiscal;
        public MetadataType documentType;
    }
}
