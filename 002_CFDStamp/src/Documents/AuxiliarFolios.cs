/*
 * Adds signing to a folio-auxiliary fiscal document. It validates the stored document, derives the
 * original string from the validated XML through an XSLT stylesheet, and loads a certificate by id
 * and the document's RFC, checking it with the caller's password. It then signs the original
 * string with the private key and writes the certificate number, seal and public certificate into
 * the document. PreIssue does only the validation, and Issue finishes with a second validation of
 * the signed document. All steps use the control tag's time zone and log every exception before
 * rethrowing it.
 */
using System;
using System.Linq;
using DigitalStorage.Documents;
using DSLCommon;
using System.IO;

namespace CFDStamp.Documents
{
    /// <summary>
    /// Implements IFiscalDocument over the folio base document; _config, _document and _indexName
    /// come from that base.
    /// </summary>
    public class AuxiliarFolios : DocumentAuxiliarFolios, CFDStamp.Interface.IFiscalDocument
    {
        /// <summary>
        /// Stylesheet folder read from configuration section Fiscal, AppSettings, key PathXSLT.
        /// </summary>
        protected readonly string _pathXSLT;
        /// <summary>
        /// Supplies timeZone to the base constructor and to every validation and serialization
        /// call.
        /// </summary>
        protected readonly SaciEntities.Sessions.Etc.ControlTagSaci _controlTag;
        /// <summary>
        /// Id of the certificate that Issue loads with the document's RFC.
        /// </summary>
        protected readonly Guid _guidCertificate;
        /// <summary>
        /// A public const is compiled into callers, so other assemblies keep the old file name
        /// until rebuilt.
        /// </summary>
        public const string kFileNameXSLT1_1 = "AuxiliarFolios_1_1.xslt";
        /// <summary>
        /// Sets all three fields, so an instance built here can go through Issue.
        /// </summary>
        public AuxiliarFolios(string indexName, Guid guidCertificate, Guid guidDocument, SaciEntities.Sessions.Etc.ControlTagSaci controlTag) :
            base(indexName, guidDocument, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Reads the XSLT folder but leaves _guidCertificate at its default, so Issue needs the
        /// constructor that takes it.
        /// </summary>
        public AuxiliarFolios(string indexName, Guid guidDocument, DSLCommon.CFDI.RepAuxFol document, SaciEntities.Sessions.Etc.ControlTagSaci controlTag) :
            base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
        }
        /// <summary>
        /// Sets all three fields and passes the given RepAuxFol document to the base.
        /// </summary>
        public AuxiliarFolios(string indexName, Guid guidCertificate, Guid guidDocument, DSLCommon.CFDI.RepAuxFol document, SaciEntities.Sessions.Etc.ControlTagSaci controlTag) :
            base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Runs the first validation of Issue only; nothing on the document is changed, and an
        /// invalid document raises ExceptionDSL with code 12023.
        /// </summary>
        public void PreIssue()
        {
            try
            {
                ValidateXMLResponse validateResponse = ValidateDocument(_controlTag.timeZone);
                if (validateResponse.HasError)
                {
                    throw new ExceptionDSL(validateResponse.GetErrorMessageFromArray(validateResponse.ErrorMessage), "12023");
                }
            }
            catch (System.Exception ex)
            {
                // Logs details and stack trace in the ExceptionHandling category, then rethrows.
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AuxiliarFolios.PreIssue", null));
                throw ex;
            }
        }

        /// <summary>
        /// Order matters: the signature covers the original string of the XML validated before the
        /// seal fields exist, and the last validation checks the document once they are set.
        /// </summary>
        public void Issue(string password)
        {
            try
            {
                ValidateXMLResponse validateResponse = ValidateDocument(_controlTag.timeZone);
                if (validateResponse.HasError)
                {
                    throw new ExceptionDSL(validateResponse.GetErrorMessageFromArray(validateResponse.ErrorMessage), "12023");
                }

                // The validated XML feeds both the original string and the temporary XML file.
                string docXML = validateResponse.xmlValid;
                string cadenaOriginal = GetOriginalString(docXML.Trim().Replace("\uFEFF", ""));

                // Looked up by certificate id and the RFC of the document being signed.
                DigitalStorage.Documents.DocumentCertificate certificateQuery = new DigitalStorage.Documents.DocumentCertificate(_indexName, _guidCertificate, _document.RFC);
                // The result is discarded; the certificate used for signing comes from the later
                // GetDocument call in the try block.
                certificateQuery.GetDocument();
                // A failed password or certificate check raises ExceptionDSL with code 12001
                // before any file exists.
                ValidateCerResponse validateCertificado = certificateQuery.ValidateDocument(password);
                if (validateCertificado.HasError)
                {
                    throw new ExceptionDSL(validateCertificado.GetErrorMessageFromArray(validateCertificado.ErrorMessage), "12001");
                }

                // One GUID names both temporary files so each run's pair is distinct.
                Guid tmpGuid = System.Guid.NewGuid();
                string fileNameKey = tmpGuid.ToString() + ".key";
                string fileNameXML = tmpGuid.ToString() + ".xml";

                try
                {
                    string sello = "";
                    // A stored object of another type makes this cast throw InvalidCastException,
                    // logged by the inner catch.
                    Certificado tmpCertificate = (DSLCommon.Certificado)certificateQuery.GetDocument();
                    // Malformed Base64 throws FormatException; a null key throws
                    // ArgumentNullException.
                    byte[] privateKey = System.Convert.FromBase64String(tmpCertificate.LlavePrivada);
                    DSLCommon.MakeCert.WriteCertificate(fileNameKey, privateKey);

                    // I/O: Esta operacion se hace con el fin de almacenar el CFDI en un directorio temporalmente (todo el proceso es I/O)
                    DSLCommon.Utilities.FileUtils xmlFile = new DSLCommon.Utilities.FileUtils("", fileNameXML);
                    xmlFile.Write(docXML);

                    // Signs the original string with the key file written above and the validated
                    // password.
                    sello = Stamping.BusinessLayer.BLCryptographicService.MakeSignaturePKI(cadenaOriginal, fileNameKey, password);

                    // Assigned only after signing returns, so an earlier failure leaves the
                    // document unchanged.
                    _document.noCertificado = tmpCertificate.CertificateInf.SerialNumber;
                    _document.Sello = sello;
                    _document.Certificado = tmpCertificate.LlavePublica;

                }
                catch (System.Exception ex)
                {
                    // Logged here and again by the outer catch after the rethrow.
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AuxiliarFolios.PreIssue", null));
                    throw ex;
                }
                finally
                {
                    // The temporary files are removed whether or not the signature succeeded.
                    File.Delete(fileNameKey);
                    // Relative names resolve against the current directory; a missing file is not
                    // an error for File.Delete.
                    File.Delete(fileNameXML);
                }

                // Validates the document now holding noCertificado, Sello and Certificado; on
                // failure those values stay on the document.
                ValidateXMLResponse validateResponseComplete = ValidateDocument(_controlTag.timeZone);
                if (validateResponseComplete.HasError)
                {
                    throw new ExceptionDSL(validateResponseComplete.GetErrorMessageFromArray(validateResponseComplete.ErrorMessage), "12023");
                }
            }
            catch (System.Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AuxiliarFolios.PreIssue", null));
                throw ex;
            }
        }

        /// <summary>
        /// With PathXSLT set to C:\xslt the stylesheet path is C:\xslt\AuxiliarFolios_1_1.xslt.
        /// </summary>
        public string GetOriginalString(string xml)
        {
            return ComprobanteXML.generaCadenaOriginal(Path.Combine(_pathXSLT, kFileNameXSLT1_1), xml);
        }

        /// <summary>
        /// Serializes the in-memory document and derives its original string without validating it
        /// first.
        /// </summary>
        public string GetOriginalStringComprobante()
        {
            return GetOriginalString(FiscalDocumentSerializer.SerializeAuxiliarFolios(_document, _controlTag.timeZone));
        }

        /// <summary>
        /// Ignores xml and returns an empty string for this document type.
        /// </summary>
        public string GetOriginalStringTimbreFiscal(string xml)
        {
            return "";
        }

        /// <summary>
        /// Returns null; callers through IFiscalDocument get no TimbreFiscalDigital here.
        /// </summary>
        public DSLCommon.CFDI.TimbreFiscalDigital GetTimbreFiscal()
        {
            return null;
        }
    }
}
