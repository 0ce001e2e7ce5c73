using System;
using System.Collections.Generic;

namespace CFDStamp.DoctoDigital
{
    /// <summary>
    /// Registration status of an RFC.
    /// </summary>
    public class RFCVerificationResult
    {
        public string RFC { get; set; }
        public RFCStatus Status { get; set; }
    }

    public class RFCVerification
    {
        public List<RFCVerificationResult> VerificateRFC(string[] rfcs, int verificationType)
        {
            throw new NotImplementedException();
        }
    }

    public class ValidateXMLAgainstXSD
    {
        public List<string> validateXMLXSD(string xml, string xsd)
        {
            throw new NotImplementedException();
        }
    }
}
