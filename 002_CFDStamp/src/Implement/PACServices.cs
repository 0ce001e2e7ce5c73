using System;
using DSLCommon;

namespace CFDStamp.Implement
{
    /// <summary>
    /// Additional services of the PAC, asked for with the document parameters.
    /// </summary>
    public class AdditionalServicesPAC
    {
        /// <summary>
        /// Sends the request to the PAC of the document's type (the URL setting of its stamping: payroll,
        /// withholding or the others) for the document's RFC, and answers the PAC's reply.
        /// </summary>
        public string AdditionalServicePAC(DocumentParameters documentParameters, string requestServiceParams)
        {
            string type = documentParameters.GetParameterValue("document", "type") ?? "";
            string setting = type.ToUpperInvariant().Contains("NOMINA") ? "URLNominas" : type.ToUpperInvariant().Contains("RETENCION") ? "URLRetenciones" : "URLAdminPAQ";
            var client = new Stamping2.Britevex { Url = new SaciReferences.ConfigurationServices.ConfigurationClient().GetValue("Fiscal", "AppSettings", setting) };
            return client.additionalService(documentParameters.GetParameterValue("document", "rfc"), type, requestServiceParams);
        }
    }

    /// <summary>
    /// The content of a captcha page the client asks for.
    /// </summary>
    public class GetUrlCaptcha
    {
        private readonly string _urlRequest;

        public GetUrlCaptcha(string urlRequest)
        {
            _urlRequest = urlRequest;
        }

        public string GetURLCaptchaContent()
        {
            return new restInterface { Uri = _urlRequest }.MakeRequest();
        }
    }

    /// <summary>
    /// A file of the document repository, fetched over HTTPS.
    /// </summary>
    public class GetRepositoryInformation
    {
        public string getFileContentByHttps(string name, string path)
        {
            return new restInterface { Uri = path.TrimEnd('/') + "/" + name }.MakeRequest();
        }
    }
}
