// Stand-in for the application server's DSLCommon library (not part of this project):
// the JSON request and response of the PAC's REST services (version 1.0).
using System.Collections.Generic;

namespace DSLCommon
{
    public class PACParams10
    {
        public string Version { get; set; }
        public string Token { get; set; }
        public string PACDocumentType { get; set; }
        public Body Body { get; set; }
        public AdditionalInformation[] AdditionalInformation { get; set; }
    }

    public class Body
    {
        public string XmlString { get; set; }
    }

    public class AdditionalInformation
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class PACResponce10
    {
        /// <summary>"SUCCESS" or "FAIL".</summary>
        public string ResultType { get; set; }
        public List<PACResponse> ResponseList { get; set; }
        public List<ErrorMessage> ErrorMessages { get; set; }
    }

    public class PACResponse
    {
        public string ResponseType { get; set; }
        public string ResponseValue { get; set; }
    }

    public class ErrorMessage
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
    }
}
