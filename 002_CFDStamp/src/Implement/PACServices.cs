using System;
using DSLCommon;

namespace CFDStamp.Implement
{
    /// <summary>
    /// Additional services of the PAC, asked for with the document parameters.
    /// </summary>
    public class AdditionalServicesPAC
    {
        public string AdditionalServicePAC(DocumentParameters documentParameters, string requestServiceParams)
        {
            throw new NotImplementedException();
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
