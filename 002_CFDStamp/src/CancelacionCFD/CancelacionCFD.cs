/*
 * SOAP client and message types for the CFDI cancellation service, with a single operation that
 * returns the Acuse directly instead of wrapping it in a result type. Unlike the withholding
 * variant, Cancelacion here carries RfcEmisor and Fecha as attributes and the issuer's seal
 * (SelloEmisor) as an element, and the Acuse adds a CodEstatus element.
 */
namespace CFDStamp.CancelacionCFD {
    using System;
    using System.ComponentModel;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;

    /// <summary>
    /// SOAP client of the PAC's CFDI cancellation service.
    /// </summary>
    [WebServiceBinding(Name = "CancelacionCFDSoap", Namespace = "http://tempuri.org/")]
    public class CancelacionCFD : SoapHttpClientProtocol {

        [SoapDocumentMethod("http://tempuri.org/CancelaCFDSignature", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public Acuse CancelaCFDSignature(Cancelacion cancelacion, string xmlSigned, ControlTag controlTag) {
            // Arguments go to Invoke by position; element 0 of the returned array is the Acuse.
            return (Acuse)this.Invoke("CancelaCFDSignature", new object[] { cancelacion, xmlSigned, controlTag })[0];
        }
    }

    public class Cancelacion {
        [System.Xml.Serialization.XmlAttribute]
        public string RfcEmisor;
        [System.Xml.Serialization.XmlAttribute]
        public DateTime Fecha;
        [System.Xml.Serialization.XmlElement("Folios")]
        public CancelacionFolios[] Folios;
        public string SelloEmisor;
    }

    public class CancelacionFolios {
        public string UUID;
    }

    public class Acuse {
        [System.Xml.Serialization.XmlAttribute]
        public string Fecha;
        [System.Xml.Serialization.XmlAttribute]
        public string RfcEmisor;
        [System.Xml.Serialization.XmlElement("Folios")]
        public AcuseFolios[] Folios;
        /// <summary>
        /// Serialized as a child element, not as an attribute like Fecha and RfcEmisor.
        /// </summary>
        public string CodEstatus;
    }

    public class AcuseFolios {
        public string UUID;
        public string EstatusUUID;
    }

    public class ControlTag {
        public Licenciamiento licenciamiento;
        public TimeZone timeZone;
        public string version;
    }

    public class Licenciamiento {
        public string CodigoActivacion;
        public string CodigoSitio;
        public string CompanyCode;
        public string Serial;
        public int serviceId;
        public string VersionTag;
    }

    public class TimeZone {
        public int offset;
        public string standardName;
    }

    public class CancelaCFDSignatureCompletedEventArgs : AsyncCompletedEventArgs {
        public CancelaCFDSignatureCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
