/*
 * Signs the 1.3 form of the folio-auxiliary document: validate, derive the original string through
 * an XSLT stylesheet, check a certificate, sign, store the seal fields and validate again. Where
 * the certificate is read from depends on the storage the company index uses. A Lucene store uses
 * the DigitalStorage certificate query for both loading and the password check. Any other store
 * fetches the complete certificate and wraps it in a StorageBaseEntities certificate document for
 * that check. PreIssue performs only the first validation, and the control tag's time zone is used
 * throughout.
 */
using DigitalStorage.Documents;
using DSLCommon;
using System;
using System.IO;
using System.Xml.Xsl;

namespace CFDStamp.Documents
{
    /// <summary>
    /// Implements IFiscalDocument over the 1.3 folio base document, which provides _config,
    /// _document and _indexName.
    /// </summary>
    public class AuxiliarFolios_1_3 : DocumentAuxiliarFolios_1_3, CFDStamp.Interface.IFiscalDocument
    {
        /// <summary>
        /// Stylesheet folder from configuration section Fiscal, AppSettings, key PathXSLT.
        /// </summary>
        protected readonly string _pathXSLT;
        /// <summary>
        /// Its timeZone reaches the base constructor and every validation and serialization call.
        /// </summary>
        protected readonly SaciEntities.Sessions.Etc.ControlTagSaci _controlTag;
        /// <summary>
        /// Certificate id used with the document's RFC in both storage branches.
        /// </summary>
        protected readonly Guid _guidCertificate;
        /// <summary>
        /// This 1.3 type derives its original string with the file AuxiliarFolios_1_2.xslt; being a
        /// public const, the value is compiled into callers.
        /// </summary>
        public const string kFileNameXSLT1_2 = "AuxiliarFolios_1_2.xslt";
        /// <summary>
        /// Storage-kind key passed with the index name to getActualStorageName.
        /// </summary>
        private const String STR_COMPANY = "company";
        private const String STR_SESSION = "session";

        /// <summary>
        /// Sets all three fields, so an instance built here can go through Issue.
        /// </summary>
        public AuxiliarFolios_1_3(string indexName, Guid guidCertificate, Guid guidDocument, SaciEntities.Sessions.Etc.ControlTagSaci controlTag) :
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
        public AuxiliarFolios_1_3(string indexName, Guid guidDocument, DSLCommon.CFDI.RepAuxFolSACI_1_3 document, SaciEntities.Sessions.Etc.ControlTagSaci controlTag) :
            base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
        }
        /// <summary>
        /// Sets all three fields and passes the given 1.3 folio document to the base.
        /// </summary>
        public AuxiliarFolios_1_3(string indexName, Guid guidCertificate, Guid guidDocument, DSLCommon.CFDI.RepAuxFolSACI_1_3 document, SaciEntities.Sessions.Etc.ControlTagSaci controlTag) :
            base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Validation only; an invalid document raises ExceptionDSL with code 12023.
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
                // Logs details and stack trace in the ExceptionHandling category before
                // rethrowing.
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AuxiliarFolios.PreIssue", null));
                throw ex;
            }
        }

        /// <summary>
        /// The signature covers the original string of the XML validated before the seal fields are
        /// set; the closing validation checks the document after they are written.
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

                // The validated XML is the source of the original string and of the temporary XML
                // file.
                string docXML = validateResponse.xmlValid;
                string cadenaOriginal = GetOriginalString(docXML.Trim().Replace("\uFEFF", ""));


                // Placeholders only; each branch below replaces both values.
                ValidateCerResponse validateCertificado = new ValidateCerResponse();
                Certificado tmpCertificate = new Certificado();
                // Ordinal, case-sensitive comparison: "lucene" goes to the else branch, and a null
                // storage name throws NullReferenceException into the outer catch.
                if (DigitalStorage.StorageTypeList.getActualStorageName(_indexName, STR_COMPANY).Equals("Lucene"))
                {
                    // Lucene branch: one query object returns the certificate and validates the
                    // password.
                    DigitalStorage.Documents.DocumentCertificate certificateQuery = new DigitalStorage.Documents.DocumentCertificate(_indexName, _guidCertificate, _document.RFC);
                    // Outside the inner try, so a failed cast is logged only by the outer catch.
                    tmpCertificate = (DSLCommon.Certificado)certificateQuery.GetDocument();
                    validateCertificado = certificateQuery.ValidateDocument(password);
                }
                else
                {
                    // Other storages: the complete certificate is fetched by id string and RFC
                    // without a session.
                    DigitalStorage.DigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
                    tmpCertificate = digitalStorage.getCertificateCompleteWOSession(_indexName, _guidCertificate.ToString(), _document.RFC);
                    // Wrapping the fetched certificate lets the password check run on the same
                    // object later used for signing.
                    StorageBaseEntities.DocumentCertificate certificateDocument = new StorageBaseEntities.DocumentCertificate(_indexName, _guidCertificate, _document.RFC, tmpCertificate);
                    validateCertificado = certificateDocument.ValidateDocument(password);
                }

                // A failure from either branch raises ExceptionDSL with code 12001 before any file
                // is written.
                if (validateCertificado.HasError)
                {
                    throw new ExceptionDSL(validateCertificado.GetErrorMessageFromArray(validateCertificado.ErrorMessage), "12001");
                }

                // One GUID names both temporary files, keeping each run's pair distinct.
                Guid tmpGuid = System.Guid.NewGuid();
                string fileNameKey = tmpGuid.ToString() + ".key";
                string fileNameXML = tmpGuid.ToString() + ".xml";

                try
                {
                    string sello = "";
                    // Malformed Base64 throws FormatException and a null key
                    // ArgumentNullException; the inner catch logs it.
                    byte[] privateKey = System.Convert.FromBase64String(tmpCertificate.LlavePrivada);
                    DSLCommon.MakeCert.WriteCertificate(fileNameKey, privateKey);

                    // I/O: Esta operacion se hace con el fin de almacenar el CFDI en un directorio temporalmente (todo el proceso es I/O)
                    DSLCommon.Utilities.FileUtils xmlFile = new DSLCommon.Utilities.FileUtils("", fileNameXML);
                    xmlFile.Write(docXML);

                    // Uses the key file just written and the password that passed validation.
                    sello = Stamping.BusinessLayer.BLCryptographicService.MakeSignaturePKI(cadenaOriginal, fileNameKey, password);

                    // Set only after signing returns, so earlier failures leave these fields
                    // unchanged.
                    _document.noCertificado = tmpCertificate.CertificateInf.SerialNumber;
                    _document.Sello = sello;
                    _document.Certificado = tmpCertificate.LlavePublica;

                }
                catch (System.Exception ex)
                {
                    // Logged here and again by the outer catch after the rethrow.
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AuxiliarFolios.Issue", null));
                    throw ex;
                }
                finally
                {
                    // The temporary files are deleted whether or not signing has succeeded.
                    File.Delete(fileNameKey);
                    // Relative names resolve against the current directory; File.Delete ignores a
                    // file that was never created.
                    File.Delete(fileNameXML);
                }

                // Checks the document with the three seal fields filled in; they remain set if
                // this fails.
                ValidateXMLResponse validateResponseComplete = ValidateDocument(_controlTag.timeZone);
                if (validateResponseComplete.HasError)
                {
                    throw new ExceptionDSL(validateResponseComplete.GetErrorMessageFromArray(validateResponseComplete.ErrorMessage), "12023");
                }
            }
            catch (System.Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AuxiliarFolios.Issue", null));
                throw ex;
            }
        }

        /// <summary>
        /// With PathXSLT set to C:\xslt the stylesheet path is C:\xslt\AuxiliarFolios_1_2.xslt.
        /// </summary>
        public string GetOriginalString(string xml)
        {
            return ComprobanteXML.generaCadenaOriginal(Path.Combine(_pathXSLT, kFileNameXSLT1_2), xml);
        }

        /// <summary>
        /// Serializes the in-memory 1.3 document and derives its original string without validating
        /// first.
        /// </summary>
        public string GetOriginalStringComprobante()
        {
            return GetOriginalString(FiscalDocumentSerializer.SerializeAuxiliarFolios_1_3(_document, _controlTag.timeZone));
        }

        /// <summary>
        /// Ignores xml and returns an empty string for this type.
        /// </summary>
        public string GetOriginalStringTimbreFiscal(string xml)
        {
            return "";
        }

        /// <summary>
        /// Returns null; IFiscalDocument callers get no TimbreFiscalDigital for this type.
        /// </summary>
        public DSLCommon.CFDI.TimbreFiscalDigital GetTimbreFiscal()
        {
            return null;
        }
    }
}
