/*
 * Validates and signs a version 1.3 period accounting-entries document (PolizasSACI_1_3) held by
 * DocumentAccounting_1_3, building its original string with PolizasPeriodo_1_2.xslt. PreIssue only
 * validates. Issue validates, transforms the validated XML and checks the certificate password,
 * then signs from a temporary key file. It writes the serial number, signature and public
 * certificate onto _document and validates again. Where the certificate comes from depends on the
 * index's company storage type: "Lucene" uses DigitalStorage.Documents.DocumentCertificate, and
 * any other value uses DigitalStorage.getCertificateCompleteWOSession with
 * StorageBaseEntities.DocumentCertificate. Only constructors receiving guidCertificate prepare the
 * instance for Issue.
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
using SaciEntities.Sessions.Etc;

namespace CFDStamp.Documents
{
    public class Accounting_1_3: DocumentAccounting_1_3, IFiscalDocument
    {
        /// <summary>
        /// Passed to getActualStorageName as the storage-type key that picks the certificate
        /// source.
        /// </summary>
        private const String STR_COMPANY = "company";
        private const String STR_SESSION = "session";
        /// <summary>
        /// XSLT para la cadena original
        /// </summary>
        public const String kFileNameXSLT1_2 = "PolizasPeriodo_1_2.xslt";

        /// <summary>
        /// Folder from the "PathXSLT" setting, combined with kFileNameXSLT1_2 in GetOriginalString.
        /// </summary>
        protected readonly String _pathXSLT;
        /// <summary>
        /// Provides timeZone to the base constructor, every validation and SerializeAccounting_1_3.
        /// </summary>
        protected readonly ControlTagSaci _controlTag;
        /// <summary>
        /// Certificate key for both lookup paths in Issue: as a Guid for the "Lucene" path, as a
        /// string for the other.
        /// </summary>
        protected readonly System.Guid _guidCertificate;
        
        /// <summary>
        /// Builds the object without a PolizasSACI_1_3 instance; the base gets index, document Guid
        /// and time zone.
        /// </summary>
        public Accounting_1_3(String indexName, System.Guid guidCertificate, System.Guid guidDocument,ControlTagSaci controlTag)
            : base(indexName, guidDocument,controlTag.timeZone)
		{
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Leaves _guidCertificate at its default, so Issue needs the constructor that takes it.
        /// </summary>
        public Accounting_1_3(String indexName, System.Guid guidDocument, PolizasSACI_1_3 document,ControlTagSaci controlTag)
            : base(indexName, guidDocument, document,controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
        }

        /// <summary>
        /// Takes document and certificate Guid, so Issue can run straight away.
        /// </summary>
        public Accounting_1_3(String indexName, System.Guid guidCertificate, System.Guid guidDocument, PolizasSACI_1_3 document,ControlTagSaci controlTag)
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
                // Errors become ExceptionDSL code 12023. Any exception is logged as
                // "Accounting.PreIssue", the same source name the 1.1 class uses, then rethrown.
                ValidateXMLResponse response = ValidateDocument(_controlTag.timeZone);

                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");

            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Accounting.PreIssue", null));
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
                // A failing first validation stops Issue before the certificate is touched.
                ValidateXMLResponse response = ValidateDocument(_controlTag.timeZone);

                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");

                string xmlBase = response.xmlValid;
                // Whitespace and U+FEFF are removed only from the copy sent to the XSLT.
                String originalString = this.GetOriginalString(xmlBase.Trim().Replace("\uFEFF", ""));

                /**
                 * Validaciones de certificado
                 */
                ValidateCerResponse responseCert = new ValidateCerResponse();
                // Placeholder values; each branch below assigns both.
                Certificado cert = new Certificado();

                // The comparison is ordinal and case-sensitive, so a differently cased storage
                // name takes the else path.
                if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
                {
                    DocumentCertificate certificateDocument = new DocumentCertificate(this._indexName, _guidCertificate, this._document.RFC);
                    // Here one DocumentCertificate loads the Certificado and then validates the
                    // password against it.
                    cert = (Certificado)certificateDocument.GetDocument();
                    responseCert = certificateDocument.ValidateDocument(password);

                }
                else
                {
                    // The Guid is passed as text to fetch the complete certificate. The resulting
                    // Certificado is wrapped so the password check uses it without loading again.
                    cert = new DigitalStorage.DigitalStorage().getCertificateCompleteWOSession(_indexName, _guidCertificate.ToString(), this._document.RFC);
                    StorageBaseEntities.DocumentCertificate certificateDocument = new StorageBaseEntities.DocumentCertificate(this._indexName, _guidCertificate, this._document.RFC, cert);
                    responseCert = certificateDocument.ValidateDocument(password);
                }

                // Both branches fail the same way, with ExceptionDSL code 12001.
                if (responseCert.HasError)
                    throw new ExceptionDSL(responseCert.GetErrorMessageFromArray(responseCert.ErrorMessage), "12001");

                // One Guid names both temporary files, resolved against the working directory, so
                // parallel issues don't share names.
                Guid tempGuid = Guid.NewGuid();
                String pathKey = tempGuid.ToString() + ".key";
                String pathXml = tempGuid.ToString() + ".xml";

                try
                {

                    String signature = "";

                    // Decodes the Base64 private key and writes it to pathKey, the form
                    // MakeSignaturePKI reads along with the password.
                    byte[] privateKey = Convert.FromBase64String(cert.LlavePrivada);

                    MakeCert.WriteCertificate(pathKey, privateKey);

                    DSLCommon.Utilities.FileUtils file = new DSLCommon.Utilities.FileUtils("", pathXml);
                    file.Write(xmlBase);

                    signature = BLCryptographicService.MakeSignaturePKI(originalString, pathKey, password);

                    // Changing _document here means the following validation and any later
                    // serialization include the signature data.
                    this._document.noCertificado = cert.CertificateInf.SerialNumber;
                    this._document.Sello = signature;
                    this._document.Certificado = cert.LlavePublica;

                }
                catch (Exception ex)
                {
                    // Logged here, then logged once more by the outer catch after the rethrow.
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Accounting.Issue", null));
                    throw ex;
                }
                finally
                {
                    // Both files are removed on success and on failure.
                    File.Delete(pathKey);
                    File.Delete(pathXml);
                }

                // Validation after signing; errors give code 12023.
                response = ValidateDocument(_controlTag.timeZone);

                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");
            }
			catch (Exception ex)
			{
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Accounting.Issue", null));
				throw ex;
			}            
        }

        /// <summary>
        /// Obtiene la cadena original del XML con el XSLT configurado.
        /// </summary>
        /// <param name="xml">XML del documento</param>
        protected String GetOriginalString(String xml)
        {
            // Uses the "PolizasPeriodo_1_2.xslt" stylesheet, e.g. xslt\PolizasPeriodo_1_2.xslt
            // when "PathXSLT" is xslt on Windows.
            String xsltPath = Path.Combine(_pathXSLT, kFileNameXSLT1_2);

            return ComprobanteXML.generaCadenaOriginal(xsltPath, xml);
        }

        public String GetOriginalStringComprobante()
        {
            // Serializes the current _document with the control tag's time zone before
            // transforming it.
            return GetOriginalString(FiscalDocumentSerializer.SerializeAccounting_1_3(_document, _controlTag.timeZone));
        }
        
        public String GetOriginalStringTimbreFiscal(string xml)
        {
            // Returns an empty string whatever xml holds.
            return "";
        }

        /// <summary>
        /// Returns null in every case.
        /// </summary>
        public TimbreFiscalDigital GetTimbreFiscal()
        {
            return null;
        }
    }
}
