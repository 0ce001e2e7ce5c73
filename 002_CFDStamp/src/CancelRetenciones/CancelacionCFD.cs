/*
 * SOAP client and XML-serialized message types for a withholding cancellation service. Each client
 * method passes its arguments to SoapHttpClientProtocol.Invoke as an array, in signature order,
 * and casts element 0 of the returned array, which is the operation's return value. Nothing here
 * sets Url, so the caller sets it before any call. The message classes are public-field types that
 * XmlSerializer maps field by field: a field becomes an element named after it unless it is marked
 * XmlAttribute. The completed-event classes carry only the base class's error, cancellation flag
 * and user state, with no result.
 */
namespace CFDStamp.CancelRetenciones {
    using System;
    using System.ComponentModel;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;

    /// <summary>
    /// SOAP client of the PAC's withholding cancellation service.
    /// </summary>
    [WebServiceBinding(Name = "CancelacionCFDSoap", Namespace = "http://tempuri.org/")]
    public class CancelacionCFD : SoapHttpClientProtocol {

        /// <summary>
        /// Sends an empty argument array; the reply holds the namespace strings that the service
        /// uses for acknowledgements and cancellations.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/getNamespaces", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ResultadoNamespaces getNamespaces() {
            return (ResultadoNamespaces)this.Invoke("getNamespaces", new object[0])[0];
        }

        [SoapDocumentMethod("http://tempuri.org/CancelaCFDSignature", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ResultadoCancelacion CancelaCFDSignature(Cancelacion cancelacion, string xmlSigned, ControlTag controlTag) {
            // Invoke matches arguments by position, so this array must keep the order cancelacion,
            // xmlSigned, controlTag, as in the wrapped request.
            return (ResultadoCancelacion)this.Invoke("CancelaCFDSignature", new object[] { cancelacion, xmlSigned, controlTag })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/ConsultaFolioCancelacion", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ResultadoConsultaFolio ConsultaFolioCancelacion(string rfc, SeguimientoCancelacion seguimiento) {
            // Asks for the acknowledgement of an earlier cancellation, identified by the issuer's
            // rfc and the tracking folio.
            return (ResultadoConsultaFolio)this.Invoke("ConsultaFolioCancelacion", new object[] { rfc, seguimiento })[0];
        }
    }

    public class Cancelacion {
        /// <summary>
        /// XmlElement on the array writes each folio as a sibling Folios element with no wrapper; a
        /// null or empty array writes none.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Folios")]
        public CancelacionFolios[] Folios;
    }

    public class CancelacionFolios {
        public string UUID;
    }

    public class SeguimientoCancelacion {
        public string Folio;
    }

    public class ResultadoNamespaces {
        public string AcuseNamespace;
        public string CancelacionNamespace;
    }

    public class ResultadoCancelacion {
        public Acuse Acuse;
    }

    public class ResultadoConsultaFolio {
        public Acuse Acuse;
    }

    public class Acuse {
        /// <summary>
        /// Fecha is kept as a string, so reading an acknowledgement never parses a date.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public string Fecha;
        [System.Xml.Serialization.XmlAttribute]
        public string RfcEmisor;
        /// <summary>
        /// Each Folios element of the reply becomes one entry, pairing a UUID with its EstatusUUID.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Folios")]
        public AcuseFolios[] Folios;
    }

    public class AcuseFolios {
        public string UUID;
        public string EstatusUUID;
    }

    public class ControlTag {
        /// <summary>
        /// The lower-case field names are the element names sent, so renaming a field changes the
        /// wire format.
        /// </summary>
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

    /// <summary>
    /// Holds no result, so an asynchronous caller gets only the error and state from it.
    /// </summary>
    public class getNamespacesCompletedEventArgs : AsyncCompletedEventArgs {
        public getNamespacesCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public class CancelaCFDSignatureCompletedEventArgs : AsyncCompletedEventArgs {
        public CancelaCFDSignatureCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public class ConsultaFolioCancelacionCompletedEventArgs : AsyncCompletedEventArgs {
        public ConsultaFolioCancelacionCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
