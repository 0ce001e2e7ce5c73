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
        /// <summary>
        /// Each RFC is Registrado when SAT's CSD list, as UpdateCSDList last loaded it, has it.
        /// </summary>
        public List<RFCVerificationResult> VerificateRFC(string[] rfcs, int verificationType)
        {
            switch ((VerificationType)verificationType)
            {
                case VerificationType.RFCNomina:
                    return rfcs.Select(rfc => new RFCVerificationResult { RFC = rfc, Status = Implement.UpdateCSDList.Records.Any(record => record.Length > 3 && record[3] == rfc) ? RFCStatus.Registrado : RFCStatus.NoRegistrado }).ToList();
                default:
                    throw new NotSupportedException("Tipo de verificación no soportado: " + verificationType);
            }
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
