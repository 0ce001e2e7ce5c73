/*
 * Checks a tax document's seal and signing certificate, adding one ValidationItemResult per check
 * to the caller's list. ValidateSignetAndCertificate first picks the digest algorithm. It then
 * decodes the embedded base64 certificate and compares its number with NoCertificado.
 * ValidateSignet verifies the seal over the original string built by XSLT. If the embedded
 * certificate is missing, undecodable or mismatched and the seal fails, it looks the certificate
 * up by number and can replace the certificate through its ref parameters. The main method then
 * checks the type and test flag of the looked-up or validated public certificate. Last,
 * rfcEmisorValido matches the issuer RFC against the certificate subject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using CFDStamp.Implement.Certificate;
using DSLCommon;
using SaciLog;
using SaciReferences.DigitalStorageServices;
using Stamping.BusinessLayer;
using System.Xml.Xsl;
using SaciReferences.ConfigurationServices;
namespace CFDStamp.Implement.Validation
{
    /// <summary>
    /// Has no fields and every member is static, so results reach the caller only through the list
    /// passed in.
    /// </summary>
    class ValidSignetAndCertificate
    {
        /// <summary>
        /// Evalua Firma y Certificado
        /// </summary>
        /// <param name="resultadoTemp"></param>
        /// <param name="xmlStringCFDI"></param>
        /// <param name="comprobante"></param>
        public static void ValidateSignetAndCertificate(List<ValidationItemResult> resultadoTemp, String xmlStringCFDI, ComprobanteBasicInfo comprobante)
        {
            X509Certificate2 certificado = null;
            // Starts true and turns false when the embedded certificate is missing, cannot be
            // decoded or its number differs from NoCertificado. False is what allows
            // ValidateSignet to look the certificate up by number after a failed seal check.
            Boolean embeddedCertificateMatches = true;
            // Stays the default when no rule below applies, e.g. a version 1.0 withholding, or a
            // 2.2 document dated 2011 that is neither before 2010 nor a 2.0 withholding.
            String digestAlgorithm = "SHA1";

            // The seal digest depends on the version and the issue date. Before 2010 version 2.x
            // uses MD5, otherwise a 2.0 withholding uses SHA256 and other 2.x documents keep SHA1.
            // Versions 3.3 and 4.0 use SHA256, and all others use SHA1.
            if (comprobante.Version.StartsWith("2"))
            {
                // The date test runs first, so a 2.0 withholding dated before 2010 also gets MD5
                // rather than SHA256.
                if (comprobante.FechaComprobante < DateTime.Parse("2010-01-01T00:00:00.0000000Z"))
                {
                    digestAlgorithm = "MD5";
                }else if(comprobante.Version == "2.0" && comprobante.documentType == MetadataType.CFDIRetenciones)
                {
                    digestAlgorithm = "SHA256";
                }
            }
            else if(comprobante.Version == "3.3" || comprobante.Version == "4.0")
            {
                digestAlgorithm = "SHA256";
            }

            // A null or empty certificado attribute skips decoding. The else branch records errors
            // only for versions starting with "3", so a 4.0, 2.x or withholding document without a
            // certificate gets no 2.1 or 2.2 entry here.
            if (!String.IsNullOrEmpty(comprobante.Certificado))
            {
                try
                {
                    // Bad base64 or bytes that are not a certificate throw here and land in the
                    // catch, which records 2.2 as an error and adds no 2.1 entry.
                    certificado = new X509Certificate2(Convert.FromBase64String(comprobante.Certificado));
                    // Code 2.1 compares the number computed by Util.getCertNumber with the
                    // NoCertificado attribute. Either way, 2.2 is then recorded as OK because
                    // decoding succeeded.
                    if (DSLCommon.Util.getCertNumber(certificado) != comprobante.NoCertificado)
                    {
                        resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_1, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_1)), validationResult = TypeValidationResult.Error });
                        embeddedCertificateMatches = false;
                    }
                    else
                    {
                        resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_1, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_1)), validationResult = TypeValidationResult.OK });
                    }
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_2, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_2)), validationResult = TypeValidationResult.OK });
                }
                catch
                {
                    embeddedCertificateMatches = false;
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_2, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_2)), validationResult = TypeValidationResult.Error });
                }
            }
            else
            {
                embeddedCertificateMatches = false;
                if (comprobante.Version.StartsWith("3"))
                {
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_2, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_2)), validationResult = TypeValidationResult.Error });
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_1, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_1)), validationResult = TypeValidationResult.Error });
                }
            }

            // Filled only when ValidateSignet looks the certificate up by number; otherwise it
            // stays null until the public-certificate validation below.
            DSLCommon.CertificadoPublico cerCFDDescargado = null;
            // Passing certificado by ref lets ValidateSignet swap in a looked-up certificate, so
            // the RFC check below then runs against that certificate instead of the embedded one.
            ValidateSignet(resultadoTemp, xmlStringCFDI, comprobante, ref certificado, ref cerCFDDescargado, embeddedCertificateMatches, digestAlgorithm);

            // Any 2.2 entry marked Error or Warning anywhere in the shared list counts, not only
            // one added by this method.
            Boolean certificateDecodeFailed = resultadoTemp.Where(x => x.codeValidation == ValidRecepCodes.Code_2_2 && (x.validationResult == TypeValidationResult.Error || x.validationResult == TypeValidationResult.Warning)).FirstOrDefault() != null;
            // The public-certificate validation runs only when no lookup produced a certificate, a
            // certificado attribute exists and it was not reported as undecodable. For example, a
            // matching embedded certificate whose seal verified comes here.
            if (cerCFDDescargado == null && comprobante.Certificado != null && !certificateDecodeFailed)
            {
                try
                {
                    // Reaching the next line without an exception records 2.3 as OK, even when the
                    // response has no public certificate; in that case the 2.4 and 2.9 checks
                    // below are skipped.
                    ValidatePublicCerResponse validateCerResponse = Implement.Certificate.PublicCertificateSAT.validateCertificate(comprobante.Certificado);
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_3, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_3)), validationResult = TypeValidationResult.OK });
                    if (validateCerResponse != null && validateCerResponse.CertificadoPublico != null)
                    {
                        cerCFDDescargado = Implement.Certificate.PublicCertificateSAT.ParserPublicCertificate(validateCerResponse.CertificadoPublico);
                    }
                }
                catch (Exception aEx)
                {
                    // Only exceptions whose message starts with this prefix become a 2.3 error.
                    // Any other exception propagates out of this method and out of
                    // ValidateReception.Validate, which does not catch it.
                    if (aEx.Message.StartsWith("160408"))
                    {
                        resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_3, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_3)), validationResult = TypeValidationResult.Error });
                    }
                    else
                    {
                        throw aEx;
                    }
                }
            }

            // The type and test checks need a public certificate, either from the lookup in
            // ValidateSignet or from the parse above. With neither, no 2.4 or 2.9 entry is added.
            if (cerCFDDescargado != null)
            {
                // 2.4 is OK only for the Certificado and Sello types; any other CertificateSATType
                // is an error.
                if (cerCFDDescargado.CertificateSATType != CertificateSATType.Certificado && cerCFDDescargado.CertificateSATType != CertificateSATType.Sello)
                {
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_4, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_4)), validationResult = TypeValidationResult.Error });
                }
                else
                {
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_4, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_4)), validationResult = TypeValidationResult.OK });
                }
                if (cerCFDDescargado.CertificateInf.IsTestingCertificate)
                {
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_9, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_9)), validationResult = TypeValidationResult.Error });
                }
                else
                {
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_9, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_9)), validationResult = TypeValidationResult.OK });
                }
            }
            // certificado holds either the embedded certificate or, after a successful lookup, the
            // downloaded one. With neither, there is no 3.1 entry.
            if (certificado != null)
            {
                string complemento = "";
                // When the document contains a CFDIRegistroFiscal element, the subject is checked
                // against SAT_RFC instead of the issuer RFC, and this note is appended to the 3.1
                // description in both outcomes.
                if (comprobante.ComplementoRegistroFiscal)
                    complemento = string.Format(". Este comprobante fue emitido desde el Sistema de Registro Fiscal del SAT, por tanto el RFC usado para esta verificación fue el del SAT ({0}) y no el del emisor", ValidateReception.SAT_RFC);

                if (!rfcEmisorValido(comprobante.ComplementoRegistroFiscal ? ValidateReception.SAT_RFC : comprobante.RFCEmisor, certificado))
                {
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_3_1, descriptionValidation = string.Format("{0}{1}", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_3_1).Trim(),complemento), validationResult = TypeValidationResult.Error });
                    return;
                }
                resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_3_1, descriptionValidation = string.Format("{0}{1}", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_3_1).Trim(), complemento), validationResult = TypeValidationResult.OK });
            }
        }

        /// <summary>
        /// Splits the subject on commas and looks for a component whose key is OID.2.5.4.45. Its
        /// value, up to the first '/', is uppercased and must contain the uppercased RFC. E.g.
        /// "AAA010101AAA / BBB020202BB2" reduces to "AAA010101AAA ", which contains "aaa010101aaa"
        /// once both are uppercased, so the result is true. With no such component the result is
        /// false.
        /// </summary>
        public static bool rfcEmisorValido(string RFCEmisor, X509Certificate2 X509)
        {
            string[] arreglo = X509.Subject.Trim().Split(',');
            string[] resultado = new string[2];
            for (int i = 0; i < arreglo.Length; i++)
            {
                resultado = arreglo[i].Split('=');
                if (resultado[0].Trim().Equals("OID.2.5.4.45"))
                {
                    if (!resultado[1].Trim().Split('/')[0].ToUpper().Contains(RFCEmisor.ToUpper()))
                    {
                        // The first OID.2.5.4.45 component decides; a mismatch ends the loop, so a
                        // later component with that key is never tried.
                        break;
                    }
                    else
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Verifies Sello over the original string with the given digest, first using the embedded
        /// certificate. Returns true when that check, or the check with a looked-up certificate,
        /// succeeds.
        /// </summary>
        private static  bool ValidateSignet(
            List<ValidationItemResult> resultadoTemp,
            String xmlStringCFDI,
            ComprobanteBasicInfo comprobante,
            ref X509Certificate2 certificado,
            ref DSLCommon.CertificadoPublico cerCFDDescargado,
            Boolean embeddedCertificateMatches,
            string digestAlgorithm
            )
        {
            ConfigurationClient cc = new ConfigurationClient();
            Boolean firmaValida = false;
            // The original string comes from the XSLT path read from configuration, applied by
            // version and document type. The same string is reused for both verification attempts.
            string cadenaOriginal = ComprobanteXML.GetCadenaOriginal(cc.GetValue("Fiscal", "AppSettings", "PathXSLT"), xmlStringCFDI, comprobante.Version, comprobante.documentType);
            
            // A null certificate short-circuits validaSello, so a document without a usable
            // embedded certificate goes straight to the lookup branch with no 2.8 entry.
            if (certificado == null || !Stamping.BusinessLayer.BLCryptographicService.validaSello(comprobante.Sello, cadenaOriginal, certificado, digestAlgorithm))
            {
                if (certificado != null)
                {
                    resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_8, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_8)), validationResult = TypeValidationResult.Error });
                }
                // When the embedded certificate decoded and its number matched, a failed seal is
                // final: only the 2.8 error is recorded and no lookup is tried.
                if (!embeddedCertificateMatches)
                {
                    /*Búsqueda de certificado en el SAT*/
                    try
                    {
                        // Lookup failures are logged and swallowed, so they end as the "not found"
                        // 2.7 error below instead of aborting validation.
                        cerCFDDescargado = Implement.Certificate.PublicCertificateSAT.SearchPublicCerSATBySerie(comprobante.NoCertificado);
                    }
                    catch(Exception aException)
                    {
                        SaciLog.Logger.Write("NoCatched: " + aException.Message);
                    }
                    /*Si se encontro el certificado en SAT o la base de datos del sistema*/
                    if (cerCFDDescargado != null)
                    {

                        byte[] cerByte = Convert.FromBase64String(cerCFDDescargado.LlavePublica);

                        // Overwrites the caller's certificado through ref, so the later RFC check
                        // uses this certificate. A LlavePublica that does not decode throws here
                        // and is not caught in this method.
                        certificado = new X509Certificate2(cerByte);

                        if (!BLCryptographicService.validaSello(comprobante.Sello, cadenaOriginal, certificado, digestAlgorithm))
                        {
                            resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_7, descriptionValidation = string.Format("{0} ({1})", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_7), comprobante.NoCertificado), validationResult = TypeValidationResult.Error });
                        }
                        else
                        {
                            resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_7, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_7)), validationResult = TypeValidationResult.OK });
                            firmaValida = true;
                        }
                    }
                    else
                    {
                        // The description names the certificate number so the user knows which
                        // certificate to load into the store.
                        resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_7, descriptionValidation = string.Format("{0} (Se recomienda cargar el certificado {1} en el almacén)", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_7), comprobante.NoCertificado), validationResult = TypeValidationResult.Error });
                    }
                }
            }
            else
            {
                // A seal verified with the embedded certificate skips the lookup entirely, so this
                // path adds 2.8 as OK and no 2.7 entry.
                resultadoTemp.Add(new ValidationItemResult { codeValidation = ValidRecepCodes.Code_2_8, descriptionValidation = string.Format(ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_2_8)), validationResult = TypeValidationResult.OK });
                firmaValida = true;
            }
            return firmaValida;
        }
    }


}
