/*
 * Runs the full reception check of a base64-encoded tax document and returns a ValidationResult.
 * Validate decodes the bytes, checks UTF-8, and calls ReconocerComprobante. That method uses
 * FillXMLNodeInformation to find the root element and getAttributeValue to read header fields into
 * a ComprobanteBasicInfo. When recognition succeeds, the header is copied to the result. Format
 * and structure, seal and certificate, the TFD for the document type, and the caller's RFC are
 * then checked in that order, each step appending to one shared list. The list is finally sorted
 * by code, and any Error or Warning makes IsValid false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using SaciLog;
using DSLCommon.CFDI;
using DSLCommon.Interface;
using DSLCommon;
using CFDStamp.Implement.Certificate;
using Stamping.BusinessLayer;
using SaciReferences;
using System.Xml.XPath;
using SaciReferences.ConfigurationServices;

namespace CFDStamp.Implement.Validation
{
    /// <summary>
    /// Each Validate call builds its own result list; the only shared value across calls is
    /// SAT_RFC.
    /// </summary>
    public class ValidateReception
    {
        /// <summary>
        /// Read by ValidSignetAndCertificate, which checks the certificate subject against this RFC
        /// instead of the issuer RFC when the document contains a CFDIRegistroFiscal element.
        /// </summary>
        public static string SAT_RFC = "SAT970701NN3";
        /// <summary>
        /// An isIssued of 1 checks RFC against the issuer; any other value checks it against the
        /// receiver. A null or empty RFC skips that check. Invalid base64 throws from
        /// Convert.FromBase64String before any result is built.
        /// </summary>
        public static ValidationResult Validate(
            String XmlComprobanteBase64,
            String RFC,
            bool notValidate = false, int isIssued = 0)
        {
            List<ValidationItemResult> resultadoTemp = new List<ValidationItemResult>();
            ValidationResult validationResult = new ValidationResult();

            byte[] XmlComprobanteBase64Bytes = Convert.FromBase64String(XmlComprobanteBase64);
            // Both forms are kept because the UTF-8 and schema checks read the raw bytes, while
            // recognition, the seal check and the TFD check read the text.
            string xmlStringCFDI = ValidationSchema.getXMLStringByBytes(XmlComprobanteBase64Bytes);

            IDocumentBase comprobanteX = null;

            // Valida UTF-8
            ValidFormatAndStructure.ValidateUTF8Encode(resultadoTemp, XmlComprobanteBase64Bytes);

            // comprobanteX is passed by ref, but recognition does not assign it; it is set below
            // only for CFDI versions other than 3.3 and 4.0.
            ComprobanteBasicInfo comprobante = ReconocerComprobante(resultadoTemp, ref xmlStringCFDI, ref comprobanteX);

            // A null result means recognition failed and already added a 1.2 error. All other
            // checks are skipped, and the sort and IsValid steps below still run.
            if (comprobante != null)
            {

                validationResult.documentType = comprobante.documentType;
                validationResult.RFCIssuer = comprobante.RFCEmisor;
                validationResult.DateIssue = comprobante.FechaComprobante.ToShortDateString();
                validationResult.Serial = comprobante.Serie;
                validationResult.Number = comprobante.Folio;

                // Discards every entry gathered so far, including the UTF-8 and 1.2 results, and
                // returns before IsValid is assigned.
                if (notValidate)
                {
                    resultadoTemp = new List<ValidationItemResult>();
                    validationResult.ValidationItemResult = resultadoTemp.ToArray();
                    return validationResult;
                }


                // The schema result is kept because its fixed XML feeds the deserialization of
                // older CFDI below.
                ValidationSchema schemaValidation = ValidFormatAndStructure.ValidateFormatAndStructure(resultadoTemp, XmlComprobanteBase64Bytes, comprobante);

                ValidSignetAndCertificate.ValidateSignetAndCertificate(resultadoTemp, xmlStringCFDI, comprobante);

                // CFDI_Version_2_2_or_Previous has no case here, so no TFD check runs for it. E.g.
                // a 3.2 document is typed CFDI and goes through deserialization of the fixed XML,
                // while 3.3 and 4.0 pass the raw string to validateDocumentTFD.
                switch(comprobante.documentType)
                {
                    case MetadataType.CFDI :
                        if (comprobante.Version != "3.3" && comprobante.Version != "4.0")
                        {
                            comprobanteX = Serializer.DeserializeObject<Comprobante>(schemaValidation.getXMLFixed());
                            ValidateTFD.validateTFD(resultadoTemp, (Comprobante)comprobanteX);
                        }
                        else
                        {
                            ValidateTFD.validateDocumentTFD(resultadoTemp, xmlStringCFDI, comprobante.documentType);
                        }
                        break;

                    case MetadataType.CFDIRetenciones:
                        ValidateTFD.validateDocumentTFD(resultadoTemp, xmlStringCFDI, comprobante.documentType);
                        break;
                }

                // E.g. isIssued 1 compares RFC with RFCEmisor and records code 6.1, while isIssued
                // 0 compares it with RFCReceptor and records code 5.1.
                if(isIssued == 1)
                {
                    if(!String.IsNullOrEmpty(RFC))
                    {
                        if(!isSameRFC(comprobante.RFCEmisor, RFC.Trim()))
                        {
                            //No corresponde el RFC ingresado con el del Emisor.
                            resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_6_1, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_6_1)), validationResult = TypeValidationResult.Error });
                        }
                        else
                        {
                            resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_6_1, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_6_1)), validationResult = TypeValidationResult.OK });
                        }
                    }
                }
                else
                {
                    if (!String.IsNullOrEmpty(RFC))
                    {
                        if (!isSameRFC(comprobante.RFCReceptor, RFC.Trim()))
                        {
                            //No corresponde el RFC ingresado con el del Receptor.
                            resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_5_1, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_5_1)), validationResult = TypeValidationResult.Error });
                            // When the RFC matches the issuer instead, the extra 5.2 error tells
                            // the user the document is one they issued and should be loaded as an
                            // issued document.
                            if (isSameRFC(comprobante.RFCEmisor, RFC.Trim()))
                            {
                                resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_5_2, descriptionValidation = string.Format("El documento que se desea cargar es un documento emitido, Utilice: 'Cargar docs. emitidos' para esta operación."), validationResult = TypeValidationResult.Error });
                            }
                        }
                        else
                        {
                            resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_5_1, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_5_1)), validationResult = TypeValidationResult.OK });
                        }
                    }
                }
            }

            // Every codeValidation must parse as System.Version, or the sort throws. Versions
            // compare part by part as numbers, so "2.10" sorts after "2.9", unlike plain string
            // order.
            resultadoTemp.Sort((x, y) => new Version(x.codeValidation).CompareTo(new Version(y.codeValidation)));
            validationResult.ValidationItemResult = resultadoTemp.ToArray();

            // Warnings count as failures as well as errors.
            if (resultadoTemp.Where(p => p.validationResult == TypeValidationResult.Error || p.validationResult == TypeValidationResult.Warning).Count() > 0)
            {
                validationResult.IsValid = false;
            }
            else
            {
                validationResult.IsValid = true;
            }

            return validationResult;
        }
        //Se crea esta Función debido a incosistencias de espacios en el RFC.
        private static bool isSameRFC(string rfc1, string rfc2)
        {
            // A null on either side counts as a mismatch. Otherwise both sides are trimmed and
            // lowercased, so " AAA010101AAA" and "aaa010101aaa" match.
            if (rfc1 == null || rfc2 == null)
                return false;
            return (rfc1.Trim().ToLower().CompareTo(rfc2.Trim().ToLower()) == 0);
        }
        /// <summary>
        /// Matches the attribute name ignoring case, so "version" also finds "Version". A missing
        /// attribute makes SingleOrDefault return null, and the Value access then throws. The same
        /// name present twice in different case makes SingleOrDefault throw. Both cases are logged
        /// and return null.
        /// </summary>
        private static string getAttributeValue(XmlAttributeCollection attributes, string name)
        {
            try
            {
                return (from XmlAttribute a in attributes.Cast<XmlAttribute>() where string.Compare(a.Name, name, true) == 0 select a).SingleOrDefault().Value;
            }
            catch (Exception e)
            {
                SaciLog.Logger.Write("NoCatched: " + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Returns null on any failure after adding a 1.2 error, and adds a 1.2 OK on success.
        /// Exceptions are caught at the end and their message is appended to the 1.2 description.
        /// Examples are a missing version (StartsWith on null), an unparsable date, or a missing
        /// Emisor element, where elemList[0] yields null and reading Attributes throws.
        /// </summary>
        private static ComprobanteBasicInfo ReconocerComprobante(
            List<ValidationItemResult> resultadoTemp,
            ref String xmlStringCFDI,
            ref IDocumentBase comprobanteX)
        {
            ComprobanteBasicInfo comprobante = null;
            XMLNodesInformation xmlNodes = null;

            XmlDocument xmlDocument = new XmlDocument();
            try
            {
                xmlDocument.LoadXml(xmlStringCFDI);
                xmlNodes = FillXMLNodeInformation(xmlDocument);

                // elemList stays null when FillXMLNodeInformation found no known root, which leads
                // to the 1.2 error in the else branch.
                if (xmlNodes.elemList != null && xmlNodes.elemList.Count > 0)
                {
                    comprobante = new ComprobanteBasicInfo();
                    String certAttribute, noCertAttribute, rfcEmisorAttribute, rfcReceptorAttribute;

                    switch (xmlNodes.RootTagName)
                    {
                        case ValidRootTagNames.kComprobante:

                            // Lowercase names serve older documents as well as 3.3 and 4.0
                            // documents, because getAttributeValue ignores case.
                            comprobante.Version = getAttributeValue(xmlNodes.elemList[0].Attributes, "version");

                            // A version that starts with none of 2, 3 or 4 leaves documentType
                            // unassigned here.
                            if (comprobante.Version.StartsWith("3") || comprobante.Version.StartsWith("4"))
                            {
                                comprobante.documentType = MetadataType.CFDI;
                            }
                            else if (comprobante.Version.StartsWith("2"))
                            {
                                comprobante.documentType = MetadataType.CFDI_Version_2_2_or_Previous;
                            }


                            comprobante.Certificado = getAttributeValue(xmlNodes.elemList[0].Attributes, "certificado");
                            comprobante.NoCertificado = getAttributeValue(xmlNodes.elemList[0].Attributes, "noCertificado");
                            comprobante.Sello = getAttributeValue(xmlNodes.elemList[0].Attributes, "sello");
                            comprobante.FechaComprobante = DateTime.Parse(getAttributeValue(xmlNodes.elemList[0].Attributes, "fecha"));
                            comprobante.Serie = getAttributeValue(xmlNodes.elemList[0].Attributes, "serie");
                            comprobante.Folio = getAttributeValue(xmlNodes.elemList[0].Attributes, "folio");

                            if (comprobante.documentType == MetadataType.CFDI_Version_2_2_or_Previous)
                            {
                                comprobante.NoAprobacion = getAttributeValue(xmlNodes.elemList[0].Attributes, "noAprobacion");
                                comprobante.AnoAprobacion = getAttributeValue(xmlNodes.elemList[0].Attributes, "anoAprobacion");
                            }

                            // The first Emisor element in document order, in any namespace,
                            // supplies the issuer RFC. elemList is reused as scratch storage for
                            // each later lookup.
                            xmlNodes.elemList = xmlDocument.GetElementsByTagName("Emisor", "*");

                            comprobante.RFCEmisor = getAttributeValue(xmlNodes.elemList[0].Attributes, "rfc");
                            if (comprobante.RFCEmisor != null)
                                comprobante.RFCEmisor = comprobante.RFCEmisor.Trim();

                            xmlNodes.elemList = xmlDocument.GetElementsByTagName("Receptor", "*");
                            comprobante.RFCReceptor = getAttributeValue(xmlNodes.elemList[0].Attributes, "rfc");
                            if (comprobante.RFCReceptor != null)
                                comprobante.RFCReceptor = comprobante.RFCReceptor.Trim();

                            // Only the presence of this element matters; it redirects the
                            // certificate RFC check to SAT_RFC.
                            xmlNodes.elemList = xmlDocument.GetElementsByTagName("CFDIRegistroFiscal", "*");
                            if (xmlNodes.elemList.Count >= 1)
                            {
                                comprobante.ComplementoRegistroFiscal = true;
                            }

                            resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_1_2, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_1_2)), validationResult = TypeValidationResult.OK });
                            break;

                        case ValidRootTagNames.kRetenciones:
                            comprobante = new ComprobanteBasicInfo();
                            comprobante.documentType = MetadataType.CFDIRetenciones;

                            comprobante.Version = getAttributeValue(xmlNodes.elemList[0].Attributes, "Version");

                            // Version 1.0 withholdings use different attribute names from later
                            // versions. E.g. "2.0" reads Certificado, NoCertificado, RfcE and
                            // RfcR.
                            certAttribute = comprobante.Version == "1.0" ? "Cert" : "Certificado";
                            noCertAttribute = comprobante.Version == "1.0" ? "NumCert" : "NoCertificado";
                            rfcEmisorAttribute = comprobante.Version == "1.0" ? "RFCEmisor" : "RfcE";
                            rfcReceptorAttribute = comprobante.Version == "1.0" ? "RFCRecep" : "RfcR";

                            comprobante.Certificado = getAttributeValue(xmlNodes.elemList[0].Attributes, certAttribute);
                            comprobante.NoCertificado = getAttributeValue(xmlNodes.elemList[0].Attributes, noCertAttribute);
                            comprobante.Sello = getAttributeValue(xmlNodes.elemList[0].Attributes, "Sello");
                            comprobante.FechaComprobante = DateTime.Parse(getAttributeValue(xmlNodes.elemList[0].Attributes, "FechaExp"));
                            comprobante.Folio = getAttributeValue(xmlNodes.elemList[0].Attributes, "FolioInt");

                            xmlNodes.elemList = xmlDocument.GetElementsByTagName("Emisor", "*");
                            comprobante.RFCEmisor = getAttributeValue(xmlNodes.elemList[0].Attributes, rfcEmisorAttribute);
                            if (comprobante.RFCEmisor != null)
                                comprobante.RFCEmisor = comprobante.RFCEmisor.Trim();

                            // The receiver RFC is read only from a Nacional element. Without one,
                            // RFCReceptor stays null, and the receiver RFC check in Validate then
                            // records a 5.1 error.
                            xmlNodes.elemList = xmlDocument.GetElementsByTagName("Nacional", "*");
                            if (xmlNodes.elemList.Count > 0)
                            {
                                comprobante.RFCReceptor = getAttributeValue(xmlNodes.elemList[0].Attributes, rfcReceptorAttribute);
                                if (comprobante.RFCReceptor != null)
                                    comprobante.RFCReceptor = comprobante.RFCReceptor.Trim();
                            }

                            resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_1_2, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_1_2)), validationResult = TypeValidationResult.OK });
                            break;
                    }

                }
                else
                {
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_1_2, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_1_2)), validationResult = TypeValidationResult.Error });
                }
            }
            catch (Exception ex)
            {
                resultadoTemp.Add(new ValidationItemResult
                {
                    codeValidation = ValidRecepCodes.Code_1_2,
                    descriptionValidation = string.Format("{0} Excepción ({1})", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_1_2), ex.Message),
                    validationResult = TypeValidationResult.Error
                });
                comprobante = null;
            }

            return comprobante;
        }

        /// <summary>
        /// Tries kComprobante before kRetenciones. A root name that merely contains the tag, such
        /// as a prefixed name, qualifies. It then collects elements with that local name in any
        /// namespace and returns on the first non-empty list. With no match, the returned object
        /// has a null elemList and no RootTagName.
        /// </summary>
        private static XMLNodesInformation FillXMLNodeInformation(XmlDocument aXmlDocument)
        {
            XMLNodesInformation oXmlNodesInformation = new XMLNodesInformation();
            List<string> rootTagNames = new List<string> { ValidRootTagNames.kComprobante, ValidRootTagNames.kRetenciones };

            foreach (string item in rootTagNames)
            {
                if (aXmlDocument.DocumentElement.Name.Contains(item))
                {

                    oXmlNodesInformation.elemList = aXmlDocument.GetElementsByTagName(item, "*");

                    if (oXmlNodesInformation.elemList.Count > 0)
                    {
                        oXmlNodesInformation.RootTagName = item;
                        return oXmlNodesInformation;
                    }

                }
            }

            return oXmlNodesInformation;

        }
    }
}
