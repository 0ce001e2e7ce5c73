/*
 * Runs reception checks on a comprobante's raw bytes and appends the results to the caller's list.
 * ValidateFormatAndStructure builds a ValidationSchema, which parses and XSD-validates the XML. It
 * turns that schema's messages into Code_1_3 items, then adds a Code_1_4 item comparing the
 * version with the issue date. ValidateUTF8Encode combines DetectBOMBytes, the encoding a
 * StreamReader settles on and the scan in isUTF8ValidCharacters into one Code_1_1 item.
 * Descriptions come from ValidationRecepConfig, so both checks depend on the configuration
 * service.
 */
using CFDStamp.Implement;
using CFDStamp.Implement.Validation;
using DSLCommon;
using SaciReferences;
using SaciReferences.ConfigurationServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CFDStamp.Implement.Validation
{
    class ValidFormatAndStructure
    {
        public static ValidationSchema ValidateFormatAndStructure(List<ValidationItemResult> resultadoTemp, byte[] byteComprobante, ComprobanteBasicInfo comprobanteBasicInfo)
        {
            ConfigurationClient configurationClient = new ConfigurationClient();
            // The whole AppSettingsDescriptionManager section is read on every call; the copy
            // below has the same keys and values.
            Dictionary<string, entry> dicc = configurationClient.GetValues("Fiscal", "AppSettingsDescriptionManager");
            Dictionary<string, entry> diccCast = new Dictionary<string, entry>();
            dicc.ToList().ForEach(w =>
            {
                diccCast.Add(w.Key, w.Value);
            });

            // The constructor parses and validates at once, so XML that cannot be parsed throws
            // out of this method before any item is added.
            ValidationSchema lValidationSchemaCFD = new ValidationSchema(byteComprobante, comprobanteBasicInfo.Version, comprobanteBasicInfo.documentType.ToString());
            // isErrorWarning only becomes true together with a non-null messageResult, so the loop
            // below always has a list to iterate.
            if (lValidationSchemaCFD.isErrorWarning)
            {
                //Si viene de portal del SAT y la validacion esta configurada para no incluir esos 

                if (comprobanteBasicInfo.ComplementoRegistroFiscal && diccCast[ValidRecepCodes.Code_7_1].valueField == "false")
                {
                    // Reached only when the flag is set and Code_7_1 holds exactly "false". The
                    // key lookup runs only when the flag is true, and a missing key then throws
                    // KeyNotFoundException. All schema messages are dropped and a single OK item
                    // is added.
                    resultadoTemp.Add(new ValidationItemResult() { codeValidation = ValidRecepCodes.Code_1_3, descriptionValidation = string.Format("{0}", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_1_3) + ". Este comprobante fue emitido desde el portal del SAT, por lo que esta validación fue omitida."), validationResult = TypeValidationResult.OK });
                }
                else
                {
                    // One Error item per collected message, with the validator's text in
                    // parentheses.
                    foreach (ValidationMessageResult item in lValidationSchemaCFD.messageResult)
                    {
                        resultadoTemp.Add(new ValidationItemResult() { codeValidation = ValidRecepCodes.Code_1_3, descriptionValidation = string.Format("{0} ({1})", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_1_3), item.message), validationResult = TypeValidationResult.Error });
                    }
                }
            }
            else
            {
                resultadoTemp.Add(new ValidationItemResult() { codeValidation = ValidRecepCodes.Code_1_3, descriptionValidation = string.Format("{0}", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_1_3)), validationResult = TypeValidationResult.OK });
            }
            
            // The expected version follows the first character of the stated one: a version
            // starting with "3" expects 3.0 or 3.2, and anything else expects 2.0 or 2.2.
            string lTextErrorVersion = "Los comprobantes emitidos en el 2011 deben corresponder a una versión " + ((comprobanteBasicInfo.Version.StartsWith("3")) ? "3.0" : "2.0") + ".";
            string lTextErrorVersion2 = "Los comprobantes emitidos despues del 30 de Junio del 2012 deben corresponder a una versión " + ((comprobanteBasicInfo.Version.StartsWith("3")) ? "3.2" : "2.2") + ".";
            // Both strings denote midnight UTC; Parse returns local time, and ToUniversalTime
            // turns it back into UTC.
            DateTime lPrimerJulio2012 = DateTime.Parse("2012-07-01T00:00:00.0000000Z").ToUniversalTime();
            DateTime lPrimero2012 = DateTime.Parse("2012-01-01T00:00:00.0000000Z").ToUniversalTime();
            bool lIsRetenciones = comprobanteBasicInfo.documentType == MetadataType.Retenciones;
            // Example: version "3.0" dated just after the July boundary fails with the 3.2
            // message, and version "2.2" dated just before the January boundary fails with the 2.0
            // message. Retenciones documents and versions other than these four always get the OK
            // item.
            if ((comprobanteBasicInfo.Version == "3.0" || comprobanteBasicInfo.Version == "2.0") && comprobanteBasicInfo.FechaComprobante.ToUniversalTime() >= lPrimerJulio2012 && !lIsRetenciones)
            {
                resultadoTemp.Add(new ValidationItemResult() { codeValidation = ValidRecepCodes.Code_1_4, descriptionValidation = string.Format("{0}", lTextErrorVersion2), validationResult = TypeValidationResult.Error });
            }
            else if ((comprobanteBasicInfo.Version == "3.2" || comprobanteBasicInfo.Version == "2.2") && comprobanteBasicInfo.FechaComprobante < lPrimero2012 && !lIsRetenciones)
            {
                resultadoTemp.Add(new ValidationItemResult() { codeValidation = ValidRecepCodes.Code_1_4, descriptionValidation = string.Format("{0}", lTextErrorVersion), validationResult = TypeValidationResult.Error });
            }
            else
            {
                resultadoTemp.Add(new ValidationItemResult() { codeValidation = ValidRecepCodes.Code_1_4, descriptionValidation = string.Format("La versión del comprobante es correcta a su fecha de generación"), validationResult = TypeValidationResult.OK });
            }
            return lValidationSchemaCFD;
        }

        public static void ValidateUTF8Encode(List<ValidationItemResult> resultadoTemp, byte[] byteComprobante)
        {
            // Throws if byteComprobante is null.
            Encoding lBomEncoding = DetectBOMBytes(byteComprobante);
            System.IO.MemoryStream lStream = new System.IO.MemoryStream(byteComprobante);
            lStream.Seek(0, System.IO.SeekOrigin.Begin);
            var lXMLstreamReader = new System.IO.StreamReader(lStream);
            string lString = lXMLstreamReader.ReadToEnd();
            // After ReadToEnd, CurrentEncoding is the encoding the reader actually used, which
            // differs from its UTF-8 default when it detected a byte order mark.
            Encoding lCurrentEncoding = lXMLstreamReader.CurrentEncoding;
            // The message names the BOM-detected encoding when there is one, otherwise the
            // reader's.
            string lMensajeEncodingEnDocumento = (lBomEncoding != null) ? lBomEncoding.EncodingName : lCurrentEncoding.EncodingName;

            // For EF BB BF, DetectBOMBytes returns the Encoding.UTF8 instance itself. Encoding
            // defines no equality operator, so this reference comparison matches exactly that
            // case.
            if (lBomEncoding != Encoding.UTF8)
            {
                if (lCurrentEncoding == Encoding.UTF8)
                {
                    long parsedCharFail;
                    // On failure, the index of the first rejected character goes into the error
                    // text.
                    if (!isUTF8ValidCharacters(lString, out parsedCharFail))
                    {
                        resultadoTemp.Add(new ValidationItemResult() { codeValidation = ValidRecepCodes.Code_1_1, descriptionValidation = string.Format("{0}. {1} secuencia invalida en posición {2}", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_1_1), lMensajeEncodingEnDocumento, parsedCharFail), validationResult = TypeValidationResult.Error });
                    }
                    else
                    {
                        resultadoTemp.Add(new ValidationItemResult() { codeValidation = ValidRecepCodes.Code_1_1, descriptionValidation = string.Format("{0}. ", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_1_1)), validationResult = TypeValidationResult.OK });
                    }    
                }
                else
                {
                    // In this branch lBomEncoding cannot be null, because a null result would
                    // leave the reader on UTF-8 and take the branch above.
                    resultadoTemp.Add(new ValidationItemResult() { codeValidation = ValidRecepCodes.Code_1_1, descriptionValidation = string.Format("{0}. {1}({2})", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_1_1), lMensajeEncodingEnDocumento, lBomEncoding.BodyName), validationResult = TypeValidationResult.Error });
                }
            }
            else
            {
                resultadoTemp.Add(new ValidationItemResult() { codeValidation = ValidRecepCodes.Code_1_1, descriptionValidation = string.Format("{0}. ", ValidationRecepConfig.getDescriptionKey(ValidRecepCodes.Code_1_1)), validationResult = TypeValidationResult.OK });
            }
        }

        /// <summary>
        /// Rejects control characters other than tab, LF and CR, and any char of 0xFFFD or above.
        /// This includes U+FFFD, which replaces undecodable bytes. On failure, indexInvalid is the
        /// char index; otherwise it stays -1.
        /// </summary>
        public static bool isUTF8ValidCharacters(string inString, out long indexInvalid)
        {
            indexInvalid = -1;
            if (inString == null)
                return true;
            for (int i = 0; i < inString.Length; ++i)
            {
                char c = inString[i];
                if (c >= 0xFFFD
                || c <= 31
                   )
                {
                    //si el carácter es de control y es diferente al tabulador, \n o \r entonces no es válido.
                    if (c != '\t' && c != '\n' && c != '\r')
                    {
                        indexInvalid = i;
                        return false;
                    }
                }
            }
            return true;
        }

        public static Encoding DetectBOMBytes(byte[] BOMBytes)
        {
            if (BOMBytes == null)
            {
                throw new ArgumentNullException("Must provide a valid BOM byte array!", "BOMBytes");
            }

            // One byte or none cannot hold a mark, so null means no BOM was found.
            if (BOMBytes.Length < 2)
            {
                return null;
            }

            // FF FE followed by 00 00 is the UTF-32LE mark tested further down, so it is excluded
            // here. FF FE with fewer than four bytes counts as UTF-16LE.
            if (BOMBytes[0] == 0xff
             && BOMBytes[1] == 0xfe
             && (BOMBytes.Length < 4
             || BOMBytes[2] != 0
             || BOMBytes[3] != 0
               ))
            {
                return Encoding.Unicode;
            }

            if (BOMBytes[0] == 0xfe
             && BOMBytes[1] == 0xff)
            {
                return Encoding.BigEndianUnicode;
            }

            // A two-byte input without a UTF-16 mark ends here with null, because the remaining
            // marks need at least three bytes.
            if (BOMBytes.Length < 3)
            {
                return null;
            }

            if (BOMBytes[0] == 0xef && BOMBytes[1] == 0xbb && BOMBytes[2] == 0xbf)
            {
                return Encoding.UTF8;
            }

            if (BOMBytes[0] == 0x2b && BOMBytes[1] == 0x2f && BOMBytes[2] == 0x76)
            {
                return Encoding.UTF7;
            }

            // A three-byte input without a UTF-8 or UTF-7 mark ends here with null.
            if (BOMBytes.Length < 4)
            {
                return null;
            }

            if (BOMBytes[0] == 0xff && BOMBytes[1] == 0xfe && BOMBytes[2] == 0 && BOMBytes[3] == 0)
            {
                return Encoding.UTF32;       //UTF-32LE
            }

            if (BOMBytes[0] == 0 && BOMBytes[1] == 0 && BOMBytes[2] == 0xfe && BOMBytes[3] == 0xff)
            {
                return Encoding.GetEncoding(12001);     //UTF-32BE
            }

            // Input of four or more bytes with no recognised mark, such as XML starting directly
            // with "<?xm", is reported as ASCII rather than null.
            return Encoding.ASCII;
        }

    }
}
