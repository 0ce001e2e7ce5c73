/*
 * Validates and signs a BalanzaSACI_1_3 document held by the DocumentBriefAccounting_1_3 base
 * class, following the same steps as the 1.1 class. The differences are the
 * BalanzaComprobacion_1_2.xslt transform and where the certificate comes from. Issue asks
 * StorageTypeList which storage backs the company entries for the index. If that storage is
 * "Lucene", it reads and checks the certificate through
 * DigitalStorage.Documents.DocumentCertificate. Otherwise it loads the full certificate from
 * DigitalStorage without a session and checks it through StorageBaseEntities.DocumentCertificate.
 * Both paths yield a Certificado and a ValidateCerResponse that the shared signing code then uses.
 * Failures are logged under the "ExceptionHandling" category and rethrown.
 */
using DSLCommon;
using DSLCommon.CFDI;
using DSLCommon.Utilities;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using SaciEntities.Sessions.Etc;
using System;
using CFDStamp.Interface;
using DigitalStorage;
using DigitalStorage.Documents;
using Stamping.BusinessLayer;
using StorageBaseEntities;

namespace CFDStamp.Documents
{
    /// <summary>
    /// _document, _indexName and _config come from DocumentBriefAccounting_1_3; Issue writes the
    /// seal fields into _document.
    /// </summary>
    public class BriefAccounting_1_3 : DocumentBriefAccounting_1_3, IFiscalDocument
    {

        #region Atributos

        /// <summary>
        /// Every constructor reads this from the "PathXSLT" key of the "Fiscal"/"AppSettings"
        /// configuration section and combines it with kFileNameXSLT1_2.
        /// </summary>
        protected readonly string _pathXSLT;
        protected readonly ControlTagSaci _controlTag;
        /// <summary>
        /// Certificate key used by both storage paths in Issue; it is passed as a Guid in one path
        /// and as its string form in the other.
        /// </summary>
        protected readonly Guid _guidCertificate;

        /// <summary>
        /// This class pairs the BalanzaSACI_1_3 document with the 1_2 transform; GetOriginalString
        /// reads this name.
        /// </summary>
        public const String kFileNameXSLT1_2 = "BalanzaComprobacion_1_2.xslt";

        /// <summary>
        /// Passed to StorageTypeList.getActualStorageName to pick the storage that Issue reads the
        /// certificate from.
        /// </summary>
        private const string STR_COMPANY = "company";
        private const string STR_SESSION = "session";
        #endregion

        #region constructor
        public BriefAccounting_1_3(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag)
            : base(indexName, guidDocument, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Leaves _guidCertificate unassigned, while both certificate lookups in Issue read it.
        /// </summary>
        public BriefAccounting_1_3(string indexName, Guid guidDocument, BalanzaSACI_1_3 document, ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
        }

        public BriefAccounting_1_3(string indexName, Guid guidCertificate, Guid guidDocument, BalanzaSACI_1_3 document, ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }
        #endregion

        #region IFiscalDocument Members

        public void PreIssue()
        {
            try
            {
                // A failed validation becomes ExceptionDSL "12023" and goes through the logging
                // catch below.
                ValidateXMLResponse response = base.ValidateDocument(_controlTag.timeZone);
                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");
            }
            catch (Exception ex)
            {
                // log this exception
                LogEntry logEntry;

                logEntry = new LogEntry();
                logEntry.Message = DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace;
                logEntry.Categories.Add("ExceptionHandling");
                logEntry.EventId = 1;
                logEntry.Priority = 1;
                logEntry.Severity = System.Diagnostics.TraceEventType.Error;
                logEntry.Title = "BriefAccounting.PreIssue";
                Logger.Write(logEntry);
                throw ex;
            }
        }

        public void Issue(string password)
        {
            try
            {
                ValidateXMLResponse response = base.ValidateDocument(_controlTag.timeZone);
                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");

                string xmlValid = response.xmlValid;
                // Trims the validated XML and removes the U+FEFF byte order mark before the XSLT
                // produces the string that gets signed.
                string cadenaOriginalStr = this.GetOriginalString(xmlValid.Trim().Replace("\ufeff", string.Empty));

                // Both values are replaced in either branch below; they are created here only so
                // both variables are assigned after the if/else.
                ValidateCerResponse certificateResponse = new ValidateCerResponse();
                Certificado certificate = new Certificado();

                // The comparison is case-sensitive, so any storage name other than exactly
                // "Lucene" takes the else branch.
                if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
                {
                    DigitalStorage.Documents.DocumentCertificate certificateDocument = new DigitalStorage.Documents.DocumentCertificate(_indexName, _guidCertificate, _document.RFC);
                    certificate = (Certificado)certificateDocument.GetDocument();
                    certificateResponse = certificateDocument.ValidateDocument(password);
                }
                else
                {
                    DigitalStorage.DigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
                    // Loads the whole certificate, private key included, without a session; the
                    // validating object below is built from this instance.
                    certificate = digitalStorage.getCertificateCompleteWOSession(_indexName, _guidCertificate.ToString(), _document.RFC);
                    StorageBaseEntities.DocumentCertificate storageDocument = new StorageBaseEntities.DocumentCertificate(_indexName, _guidCertificate, _document.RFC, certificate);
                    certificateResponse = storageDocument.ValidateDocument(password);
                }

                // Certificate or password problems from either branch are reported as code
                // "12001".
                if (certificateResponse.HasError)
                    throw new ExceptionDSL(certificateResponse.GetErrorMessageFromArray(certificateResponse.ErrorMessage), "12001");

                Guid guid = Guid.NewGuid();
                // Both temporary file names come from one new GUID and are relative to the
                // process's current directory.
                string keyPath = guid.ToString() + ".key";
                string xmlPath = guid.ToString() + ".xml";

                try
                {
                    string seal = "";

                    // Uses the certificate from whichever branch ran above; text that is not
                    // Base64 throws FormatException, which is logged below.
                    byte[] key = Convert.FromBase64String(certificate.LlavePrivada);

                    MakeCert.WriteCertificate(keyPath, key);
                    FileUtils utils = new FileUtils("", xmlPath);
                    utils.Write(xmlValid);

                    // Signs the original string with the key written to keyPath and the caller's
                    // password.
                    seal = BLCryptographicService.MakeSignaturePKI(cadenaOriginalStr, keyPath, password);

                    // Reached only when signing succeeds, so a failure leaves the document's
                    // previous seal fields untouched.
                    _document.noCertificado = certificate.CertificateInf.SerialNumber;
                    _document.Sello = seal;
                    _document.Certificado = certificate.LlavePublica;
                }
                catch (Exception ex)
                {
                    // log this exception
                    LogEntry logEntry;

                    // This entry has the same title as the outer catch, which logs the same
                    // exception again after the rethrow.
                    logEntry = new LogEntry();
                    logEntry.Message = DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace;
                    logEntry.Categories.Add("ExceptionHandling");
                    logEntry.EventId = 1;
                    logEntry.Priority = 1;
                    logEntry.Severity = System.Diagnostics.TraceEventType.Error;
                    logEntry.Title = "BriefAccounting.Issue";
                    Logger.Write(logEntry);
                    throw ex;
                }
                finally
                {
                    // Runs whether or not signing and assignment succeeded.
                    System.IO.File.Delete(keyPath);
                    System.IO.File.Delete(xmlPath);
                }

                // Revalidates now that the number, seal and certificate fields have been set.
                response = base.ValidateDocument(_controlTag.timeZone);

                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");
            }
            catch (Exception ex)
            {
                // log this exception
                LogEntry logEntry;

                logEntry = new LogEntry();
                logEntry.Message = DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace;
                logEntry.Categories.Add("ExceptionHandling");
                logEntry.EventId = 1;
                logEntry.Priority = 1;
                logEntry.Severity = System.Diagnostics.TraceEventType.Error;
                logEntry.Title = "BriefAccounting.Issue";
                Logger.Write(logEntry);
                throw ex;
            }
        }

        public string GetOriginalString(string xml)
        {
            // For example, a PathXSLT of "D:\fiscal" resolves to
            // "D:\fiscal\BalanzaComprobacion_1_2.xslt".
            string xsltPath = System.IO.Path.Combine(_pathXSLT, kFileNameXSLT1_2);

            return ComprobanteXML.generaCadenaOriginal(xsltPath, xml);
        }

        public string GetOriginalStringComprobante()
        {
            // Builds the original string from the current _document through the 1_3 serializer
            // instead of from validated XML.
            return GetOriginalString(FiscalDocumentSerializer.SerializeBriefAccounting_1_3(_document, _controlTag.timeZone));
        }

        public string GetOriginalStringTimbreFiscal(string xml)
        {
            // Returns an empty string for any input.
            return string.Empty;
        }

        public TimbreFiscalDigital GetTimbreFiscal()
        {
            // This document type returns no TimbreFiscalDigital.
            return null;
        }
        #endregion
    }
}
