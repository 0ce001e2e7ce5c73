/*
 * Checks a received document's TimbreFiscalDigital and appends one result per step, codes 4.1 to
 * 4.4, to the caller's list. A missing timbre or an unknown PAC certificate ends the checks at
 * that code. The timbre is found by local names, so prefixes and namespaces do not matter, and its
 * attributes are matched ignoring case. SelloSAT is verified with the PAC certificate from SAT's
 * index over an original string built by the configured timbre XSLT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using DSLCommon;
using DSLCommon.CFDI;
using SaciReferences.ConfigurationServices;
using Stamping.BusinessLayer;

namespace CFDStamp.Implement.Validation
{
    /// <summary>
    /// Checks the digital tax stamp (TimbreFiscalDigital) of a received document.
    /// </summary>
    public static class ValidateTFD
    {
        /// <summary>The timbre of a deserialized CFDI 3.0/3.2, checked in its XML.</summary>
        public static void validateTFD(List<ValidationItemResult> results, Comprobante comprobante)
        {
            // The object is serialized back to XML so objects and raw XML share one path; CFDI
            // selects the Comprobante root.
            validateDocumentTFD(results, Serializer.SerializeObject(comprobante), MetadataType.CFDI);
        }

        /// <summary>
        /// 4.1 the document has a timbre in its Complemento; 4.2 its SelloCFD is the document's seal;
        /// 4.3 the PAC's certificate (NoCertificadoSAT) is known; 4.4 SelloSAT verifies against that
        /// certificate and the timbre's original string.
        /// </summary>
        public static void validateDocumentTFD(List<ValidationItemResult> results, string xml, MetadataType documentType)
        {
            // A null XmlResolver keeps LoadXml from fetching external DTDs or entities.
            XmlDocument document = new XmlDocument { XmlResolver = null };
            document.LoadXml(xml);
            // Withholding documents have Retenciones as their root; every other type is read as
            // Comprobante.
            string root = documentType == MetadataType.CFDIRetenciones ? "Retenciones" : "Comprobante";
            XmlElement timbre = (XmlElement)document.SelectSingleNode("/*[local-name()='" + root + "']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']");
            if (timbre == null)
            {
                results.Add(Item(ValidRecepCodes.Code_4_1, TypeValidationResult.Error));
                return;
            }
            results.Add(Item(ValidRecepCodes.Code_4_1, TypeValidationResult.OK));

            string sello = Attribute(document.DocumentElement, "Sello");
            // The document's Sello and the timbre's SelloCFD are compared as exact, case-sensitive
            // strings.
            results.Add(Item(ValidRecepCodes.Code_4_2, sello == Attribute(timbre, "SelloCFD") ? TypeValidationResult.OK : TypeValidationResult.Error));

            string noCertificadoSAT = Attribute(timbre, "NoCertificadoSAT");
            // An empty or missing NoCertificadoSAT yields null here and so fails 4.3.
            CertificadoPublico certificadoPAC = Certificate.PublicCertificateSAT.SearchPublicCerSATBySerie(noCertificadoSAT);
            if (certificadoPAC == null)
            {
                // Unlike Item, this description also carries the serial that was not found.
                results.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_4_3, descriptionValidation = string.Format("{0} ({1})", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_4_3), noCertificadoSAT), validationResult = TypeValidationResult.Error });
                return;
            }
            results.Add(Item(ValidRecepCodes.Code_4_3, TypeValidationResult.OK));

            ConfigurationClient config = new ConfigurationClient();
            // Both the folder and the file name of the XSLT come from the Fiscal AppSettings; the
            // whole document XML is its input.
            string original = ComprobanteXML.generaCadenaOriginal(Path.Combine(config.GetValue("Fiscal", "AppSettings", "PathXSLT"), config.GetValue("Fiscal", "AppSettings", "fileNameTimbreFiscalXSLT")), xml);
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(certificadoPAC.LlavePublica));
            // Always verified with SHA256, whatever the timbre version.
            bool valid = BLCryptographicService.validaSello(Attribute(timbre, "SelloSAT"), original, certificate, "SHA256");
            results.Add(Item(ValidRecepCodes.Code_4_4, valid ? TypeValidationResult.OK : TypeValidationResult.Error));
        }

        private static ValidationItemResult Item(string code, TypeValidationResult result)
        {
            return new ValidationItemResult { codeValidation = code, descriptionValidation = string.Format("{0}", ValidationRecepConfig.getDescriptionKey(code)), validationResult = result };
        }

        /// <summary>The attribute of that name in any case (TFD 1.0 writes selloSAT, 1.1 SelloSAT).</summary>
        private static string Attribute(XmlElement element, string name)
        {
            // Example: on a TFD 1.0 element, Attribute(timbre, "SelloSAT") returns the value of
            // selloSAT. When several attributes match, the first in document order is used, and
            // when none match the result is null.
            return element.Attributes.Cast<XmlAttribute>().Where(a => string.Equals(a.LocalName, name, StringComparison.OrdinalIgnoreCase)).Select(a => a.Value).FirstOrDefault();
        }
    }
}
