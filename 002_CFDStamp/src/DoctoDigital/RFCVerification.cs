using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;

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
        /// <summary>
        /// The error messages, then the warnings, of the XML text against the XSD text; none when
        /// it is valid.
        /// </summary>
        public List<string> validateXMLXSD(string xml, string xsd)
        {
            XmlSchemaSet schemas = new XmlSchemaSet();
            schemas.Add(XmlSchema.Read(new StringReader(xsd), null));
            DSLCommon.ValidateXMLResponse response = new Validator.Base.ValidationSchema(XDocument.Parse(xml), schemas).validate();
            return response.ErrorMessage.Concat(response.WarningMessage).ToList();
        }
    }
}
