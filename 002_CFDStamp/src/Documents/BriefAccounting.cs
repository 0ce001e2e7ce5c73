/*
 * Validates and digitally signs a Balanza_1_1 document held by the DocumentBriefAccounting base
 * class. PreIssue only validates. Issue validates, turns the validated XML into an original string
 * with the BalanzaComprobacion_1_1.xslt transform, and loads the stored certificate for the
 * document's RFC. It then checks the password against that certificate, signs the original string
 * with the certificate's private key and writes the serial number, seal and public certificate
 * into the document. Finally it validates the document again. Every failure is written to the
 * Enterprise Library log under the "ExceptionHandling" category and rethrown.
 */
using DSLCommon;
using DSLCommon.CFDI;
using DSLCommon.Utilities;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using SaciEntities.Sessions.Etc;
using System;
using CFDStamp.Interface;
using DigitalStorage.Documents;
using Stamping.BusinessLayer;

namespace CFDStamp.Documents
{
    /// <summary>
    /// _document, _indexName and _config are not declared here and come from
    /// DocumentBriefAccounting; _document is the object whose seal fields Issue fills in.
    /// </summary>
    public class BriefAccounting : DocumentBriefAccounting, IFiscalDocument
    {

        #region Atributos

        /// <summary>
        /// Folder that holds the XSLT transforms; every constructor reads it from the "PathXSLT"
        /// key of the "Fiscal"/"AppSettings" configuration section.
        /// </summary>
        protected readonly string _pathXSLT;
        protected readonly ControlTagSaci _controlTag;
        /// <summary>
        /// Key of the stored certificate that Issue loads to sign the document.
        /// </summary>
        protected readonly Guid _guidCertificate;

        public const String kFileNameXSLT1_1 = "BalanzaComprobacion_1_1.xslt";
        #endregion

        #region constructor
        /// <summary>
        /// Takes no Balanza_1_1 instance; the base constructor is given only the index name,
        /// document GUID and time zone.
        /// </summary>
        public BriefAccounting(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag)
            :base(indexName, guidDocument, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Does not set _guidCertificate, which Issue passes to DocumentCertificate to find the
        /// signing certificate.
        /// </summary>
        public BriefAccounting(string indexName, Guid guidDocument, Balanza_1_1 document, ControlTagSaci controlTag)
            :base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
        }

        public BriefAccounting(string indexName, Guid guidCertificate, Guid guidDocument, Balanza_1_1 document, ControlTagSaci controlTag)
            :base(indexName, guidDocument, document, controlTag.timeZone)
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
                // A failed validation throws ExceptionDSL with code "12023", which the catch below
                // logs and rethrows.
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
                // Trimming and removing the U+FEFF byte order mark keep these characters out of
                // the XSLT input and therefore out of the signed string.
                string cadenaOriginalStr = this.GetOriginalString(xmlValid.Trim().Replace("\ufeff", string.Empty));
                DocumentCertificate certificateDocument = new DocumentCertificate(_indexName, _guidCertificate, _document.RFC);
                certificateDocument.GetDocument();
                // A wrong password or invalid certificate is reported as code "12001", which keeps
                // it apart from document validation errors ("12023").
                ValidateCerResponse certificateResponse = certificateDocument.ValidateDocument(password);

                if (certificateResponse.HasError)
                    throw new ExceptionDSL(certificateResponse.GetErrorMessageFromArray(certificateResponse.ErrorMessage), "12001");

                // One new GUID names both temporary files, so concurrent calls in the same working
                // directory do not collide; the names are relative paths.
                Guid guid = Guid.NewGuid();
                string keyPath = guid.ToString() + ".key";
                string xmlPath = guid.ToString() + ".xml";

                try
                {
                    string seal = "";
                    Certificado certificate = (Certificado)certificateDocument.GetDocument();
                    // LlavePrivada is stored as Base64; text that is not Base64 raises
                    // FormatException, which the catch below logs.
                    byte[] key = Convert.FromBase64String(certificate.LlavePrivada);

                    MakeCert.WriteCertificate(keyPath, key);
                    FileUtils utils = new FileUtils("", xmlPath);
                    utils.Write(xmlValid);

                    // The seal is computed over the original string, not over the XML, using the
                    // key file just written and the caller's password.
                    seal = BLCryptographicService.MakeSignaturePKI(cadenaOriginalStr, keyPath, password);

                    // These three fields are only changed once signing has succeeded; if it fails,
                    // the document keeps its previous values.
                    _document.noCertificado = certificate.CertificateInf.SerialNumber;
                    _document.Sello = seal;
                    _document.Certificado = certificate.LlavePublica;
                }
                catch (Exception ex)
                {
                    // log this exception
                    LogEntry logEntry;

                    // An exception logged here is caught and logged again by the outer catch,
                    // under the same title.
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
                    // The temporary files are deleted whether or not signing succeeded.
                    System.IO.File.Delete(keyPath);
                    System.IO.File.Delete(xmlPath);
                }

                // Validates a second time because the seal, certificate number and certificate
                // have just been set on _document.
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
            // For example, a PathXSLT of "C:\xslt" gives "C:\xslt\BalanzaComprobacion_1_1.xslt".
            string xsltPath = System.IO.Path.Combine(_pathXSLT, kFileNameXSLT1_1);

            return ComprobanteXML.generaCadenaOriginal(xsltPath, xml);
        }
        public string GetOriginalStringComprobante()
        {
            // Serializes the current in-memory _document, so the result reflects any fields set
            // since validation.
            return GetOriginalString(FiscalDocumentSerializer.SerializeBriefAccounting(_document, _controlTag.timeZone));
        }
        public string GetOriginalStringTimbreFiscal(string xml)
        {
            // Returns an empty string whatever xml is passed.
            return string.Empty;
        }
        public TimbreFiscalDigital GetTimbreFiscal()
        {
            // Always returns null for this document type.
            return null; 
        }
        #endregion
    }
}
