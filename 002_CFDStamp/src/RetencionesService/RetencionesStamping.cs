namespace CFDStamp.RetencionesService {
    using System;
    using System.ComponentModel;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;

    /// <summary>
    /// SOAP client of the PAC's withholding (retenciones) stamping service (URL setting
    /// "URLRetenciones").
    /// </summary>
    [WebServiceBinding(Name = "RetencionesStampingSoap", Namespace = "http://tempuri.org/")]
    public class RetencionesStamping : SoapHttpClientProtocol {

        [SoapDocumentMethod("http://tempuri.org/getCurrentDateTime", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public DateTime getCurrentDateTime() {
            return (DateTime)this.Invoke("getCurrentDateTime", new object[0])[0];
        }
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

    public class getStampCompletedEventArgs : AsyncCompletedEventArgs {
        public getStampCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public class getCurrentDateTimeCompletedEventArgs : AsyncCompletedEventArgs {
        public getCurrentDateTimeCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
