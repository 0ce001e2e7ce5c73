/*
 * Implements IRFCVerificationServices by passing each call straight to a helper client: RFC
 * verification, XML checking against an XSD, and fetching a file's content by name and path. Every
 * method creates a fresh client and returns its result unchanged, and all three carry the same
 * Feature identifier.
 */
using System;
using System.Collections.Generic;
using SaciEntities.Security;

namespace CFDStamp
{
    public class RFCVerificationServices : IRFCVerificationServices
    {
        #region Implementation IRFCVerificationServices

        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public List<DoctoDigital.RFCVerificationResult> VerificateRFC(string[] pRFCVerificate, Int32 pVerificationType)
        {
            CFDStamp.DoctoDigital.RFCVerification client = new DoctoDigital.RFCVerification();
            return client.VerificateRFC(pRFCVerificate, pVerificationType);
        }

        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public List<string> ValidateXmlSchema(string XmlToValidate, string XsdToValidate) {
            DoctoDigital.ValidateXMLAgainstXSD client = new DoctoDigital.ValidateXMLAgainstXSD();
            return client.validateXMLXSD(XmlToValidate, XsdToValidate);
        }

        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public string getFileContentByHttps(string name, string path)
        {
            CFDStamp.Implement.GetRepositoryInformation client = new Implement.GetRepositoryInformation();
            return client.getFileContentByHttps(name, path);
        }
       
        #endregion
    }
}
