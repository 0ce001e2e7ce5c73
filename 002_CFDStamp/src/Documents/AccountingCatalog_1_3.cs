/*
 * Validates and signs a version 1.3 account catalog (CatalogoSACI_1_3) held by
 * DocumentAccountingCatalog_1_3, using the CatalogoCuentas_1_2.xslt stylesheet for its original
 * string. Issue follows the same order as the other accounting classes: validate, transform, check
 * the certificate, sign from a temporary key file, set noCertificado, Sello and Certificado, and
 * validate again. The certificate source depends on the company storage type for the index. A
 * "Lucene" store reads it through DigitalStorage.Documents.DocumentCertificate. Any other store
 * loads it through DigitalStorage.getCertificateCompleteWOSession and checks it with
 * StorageBaseEntities.DocumentCertificate. Issue needs _guidCertificate, which the document-only
 * constructor does not set.
 */
using System;
using System.Linq;
using DigitalStorage;
using DigitalStorage.Documents;
using System.Xml.Serialization;
using DSLCommon;
using CFDStamp.Interface;
using System.Security.Cryptography.X509Certificates;
using DSLCommon.CFDI;
using System.Xml.Schema;
using System.IO;
using Stamping.BusinessLayer;
using System.Security;
using SaciEntities.Sessions.Etc;

namespace CFDStamp.Documents
{
    public class AccountingCatalog_1_3 : DocumentAccountingCatalog_1_3, IFiscalDocument
    {

        /// <summary>
        /// Storage-type key passed to getActualStorageName to pick the certificate source in Issue.
        /// </summary>
        private const String STR_COMPANY = "company";
        private const String STR_SESSION = "session";
        /// <summary>
        /// XSLT para la cadena original
        /// </summary>
        public const String kFileNameXSLT1_2 = "CatalogoCuentas_1_2.xslt";

        /// <summary>
        /// Folder from the "PathXSLT" setting; GetOriginalString joins it with kFileNameXSLT1_2.
        /// </summary>
        protected readonly String _pathXSLT;
        /// <summary>
        /// Its timeZone feeds the base constructor, validation and SerializeAccountingCatalog_1_3.
        /// </summary>
        protected readonly ControlTagSaci _controlTag;
        /// <summary>
        /// Certificate key sent to both storage paths in Issue, as a Guid or as its string form.
        /// </summary>
        protected readonly System.Guid _guidCertificate;



        /// <summary>
        /// Creates the object without a CatalogoSACI_1_3 instance.
        /// </summary>
        public AccountingCatalog_1_3(String indexName, System.Guid guidCertificate, System.Guid guidDocument, ControlTagSaci controlTag)
            : base(indexName, guidDocument, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Reads the XSLT folder but leaves _guidCertificate at its default, so Issue needs the
        /// constructor that takes it.
        /// </summary>
        public AccountingCatalog_1_3(String indexName, System.Guid guidDocument, CatalogoSACI_1_3 document, ControlTagSaci controlTag)
            : base(indexName, guidDocument,document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
        }

        /// <summary>
        /// Takes document and certificate Guid together, the form Issue can run on.
        /// </summary>
        public AccountingCatalog_1_3(String indexName, System.Guid guidCertificate, System.Guid guidDocument, CatalogoSACI_1_3 document, ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Pre Emisión metodo sin certificado
        /// </summary>
        public void PreIssue()
        {
            try
            {
                // Errors become ExceptionDSL code 12023 and every exception is logged under
                // "AccountingCatalog.PreIssue", the same source name the 1.1 catalog class uses.
                ValidateXMLResponse response = ValidateDocument(_controlTag.timeZone);

                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");

            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AccountingCatalog.PreIssue", null));
                throw ex;
            }
        }

        /// <summary>
        /// Emisión metodo con certificado
        /// </summary>
        public void Issue(String password)
        {
            try
            {
                // If the first validation fails, nothing about the certificate is loaded.
                ValidateXMLResponse response = ValidateDocument(_controlTag.timeZone);

                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");

                string xmlBase = response.xmlValid;
                // Only the transform input is trimmed and stripped of U+FEFF; xmlBase is written
                // to disk unchanged.
                String originalString = this.GetOriginalString(xmlBase.Trim().Replace("\uFEFF", ""));


                // Both values are replaced in each branch below; the initial instances are never
                // read.
                ValidateCerResponse responseCert = new ValidateCerResponse();
                Certificado cert = new Certificado();

                // Equals is an ordinal, case-sensitive comparison, so only the exact text "Lucene"
                // takes this branch and every other name goes to the else path.
                if(StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
                {
                    DocumentCertificate certificateDocument = new DocumentCertificate(this._indexName, _guidCertificate, this._document.RFC);
                    // On this path the same DocumentCertificate object both supplies the
                    // Certificado and validates the password.
                    cert = (Certificado)certificateDocument.GetDocument();
                    responseCert = certificateDocument.ValidateDocument(password);

                }
                else
                {
                    // Loads the complete certificate by index, the Guid as text and the RFC, then
                    // wraps that already-loaded Certificado so its password can be checked without
                    // a second lookup.
                    cert = new DigitalStorage.DigitalStorage().getCertificateCompleteWOSession(_indexName, _guidCertificate.ToString(), this._document.RFC);
                    StorageBaseEntities.DocumentCertificate certificateDocument = new StorageBaseEntities.DocumentCertificate(this._indexName, _guidCertificate, this._document.RFC, cert);
                    responseCert = certificateDocument.ValidateDocument(password);
                }

                // Either path reports failure the same way, as ExceptionDSL code 12001.
                if (responseCert.HasError)
                    throw new ExceptionDSL(responseCert.GetErrorMessageFromArray(responseCert.ErrorMessage), "12001");

                // A single new Guid names the key and XML files, relative to the working
                // directory.
                Guid tempGuid = Guid.NewGuid();
                String pathKey = tempGuid.ToString() + ".key";
                String pathXml = tempGuid.ToString() + ".xml";

                try
                {

                    String signature = "";

                    // The private key comes from whichever branch ran; it is decoded from Base64
                    // and written to pathKey for MakeSignaturePKI.
                    byte[] privateKey = Convert.FromBase64String(cert.LlavePrivada);

                    MakeCert.WriteCertificate(pathKey, privateKey);

                    DSLCommon.Utilities.FileUtils file = new DSLCommon.Utilities.FileUtils("", pathXml);
                    file.Write(xmlBase);

                    signature = BLCryptographicService.MakeSignaturePKI(originalString, pathKey, password);

                    // These fields are set on _document before the second ValidateDocument call.
                    this._document.noCertificado = cert.CertificateInf.SerialNumber;
                    this._document.Sello = signature;
                    this._document.Certificado = cert.LlavePublica;

                }
                catch (Exception ex)
                {
                    // After logging, the rethrow reaches the outer catch, which logs the failure
                    // again.
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AccountingCatalog.Issue", null));
                    throw ex;
                }
                finally
                {
                    // Deletes both temporary files whether or not signing threw.
                    File.Delete(pathKey);
                    File.Delete(pathXml);
                }

                // Second validation after signing; errors give code 12023.
                response = ValidateDocument(_controlTag.timeZone);

                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");
            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AccountingCatalog.Issue", null));
                throw ex;
            }
        }

        /// <summary>
        /// Obtiene la cadena original del XML con el XSLT configurado.
        /// </summary>
        /// <param name="xml">XML del documento</param>
        public String GetOriginalString(String xml)
        {
            // With "PathXSLT" set to xslt, this gives xslt\CatalogoCuentas_1_2.xslt on Windows,
            // the stylesheet this 1.3 class uses.
            String xsltPath = Path.Combine(_pathXSLT, kFileNameXSLT1_2);

            return ComprobanteXML.generaCadenaOriginal(xsltPath, xml);
        }

        public String GetOriginalStringComprobante()
        {
            // Transforms the current _document as serialized with the control tag's time zone.
            return GetOriginalString(FiscalDocumentSerializer.SerializeAccountingCatalog_1_3(_document, _controlTag.timeZone));
        }

        public String GetOriginalStringTimbreFiscal(string xml)
        {
            // The argument is ignored and an empty string returned.
            return "";
        }

        public TimbreFiscalDigital GetTimbreFiscal()
        {
            // Always null.
            return null;
        }
    }
}
