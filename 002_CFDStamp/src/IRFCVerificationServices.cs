/*
 * WCF service contract with three operations: checks a batch of RFCs by a numeric verification
 * type, validates an XML text against an XSD text, and fetches a file by name and path.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace CFDStamp
{
    [ServiceContract]
    public interface IRFCVerificationServices
    {
        [OperationContract]
        List<DoctoDigital.RFCVerificationResult> VerificateRFC(string[] pRFCVerificate, Int32 pVerificationType);

        [OperationContract]
        List<string> ValidateXmlSchema(string XmlToValidate, string XsdToValidate);

        [OperationContract]
        string getFileContentByHttps(string name, string path);
    }
}
