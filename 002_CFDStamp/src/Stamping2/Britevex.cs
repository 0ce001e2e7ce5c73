/*
 * A SOAP client for the stamping service, with the data types it sends and receives. Each public
 * method passes its arguments to SoapHttpClientProtocol.Invoke. Invoke serializes them with
 * XmlSerializer into a document/literal wrapped request, posts it to Url and reads the response
 * back into the method's return type. Url must be set before any call; TimeDifferenceBase sets it
 * from a setting, then calls getCurrentDateTime.
 */
namespace CFDStamp.Stamping2 {
    using System;
    using System.ComponentModel;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;

    /// <summary>
    /// SOAP client of the PAC's stamping service (its URL comes from the Fiscal settings).
    /// </summary>
    [WebServiceBinding(Name = "BritevexSoap", Namespace = "http://tempuri.org/")]
    public class Britevex : SoapHttpClientProtocol {

        /// <summary>
        /// Invoke finds this attribute through the method name it is given, so the name string
        /// passed below must match the C# method name; the request element is getStamp, with
        /// comprobante and controlTag as its children.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/getStamp", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public getStampResult getStamp(Comprobante comprobante, ControlTag controlTag) {
            // Invoke returns the return value first and any out parameters after it, so element 0
            // is the deserialized getStampResult.
            return (getStampResult)this.Invoke("getStamp", new object[] { comprobante, controlTag })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/additionalService", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string additionalService(string rfc, string documentType, string request) {
            return (string)this.Invoke("additionalService", new object[] { rfc, documentType, request })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/getCurrentDateTime", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public DateTime getCurrentDateTime() {
            // The operation takes no parameters, so the argument array is empty; the response's
            // xsd:dateTime is read into a DateTime.
            return (DateTime)this.Invoke("getCurrentDateTime", new object[0])[0];
        }
    }

    /// <summary>
    /// The CFDI (4.0) sent to stamp, as it is: every attribute and child element of the document's
    /// Comprobante.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class Comprobante {
        /// <summary>
        /// No other members are mapped, so every attribute of the root lands here on reading and is
        /// written back as it is.
        /// </summary>
        [System.Xml.Serialization.XmlAnyAttribute]
        public System.Xml.XmlAttribute[] AnyAttr;
        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any;
    }

    public class ControlTag {
        public Licenciamiento licenciamiento;
        /// <summary>
        /// This resolves to the TimeZone class below, not System.TimeZone, because types of the
        /// enclosing namespace are looked up before the using directive inside it.
        /// </summary>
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

    public class getStampResult {
        public TimbreFiscalDigital TFD;
    }

    public class TimbreFiscalDigital {
        public string version;
        public string UUID;
        public DateTime FechaTimbrado;
        public string RfcProvCertif;
        public string selloCFD;
        public string noCertificadoSAT;
        public string selloSAT;
    }

    public class getStampCompletedEventArgs : AsyncCompletedEventArgs {
        public getStampCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public class getCurrentDateTimeCompletedEventArgs : AsyncCompletedEventArgs {
        public getCurrentDateTimeCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
