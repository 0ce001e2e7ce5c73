/*
 * Validates and signs an account-catalog document of type Catalogo_1_1 held by the
 * DocumentAccountingCatalog base, following the same steps as the period-entries class but with
 * CatalogoCuentas_1_1.xslt. PreIssue checks the document only. Issue validates and builds the
 * original string from the validated XML. It then checks the certificate password, signs from a
 * temporary key file, stores noCertificado, Sello and Certificado on _document, and validates
 * again. GetOriginalString is public here, so callers can transform any XML with the catalog
 * stylesheet. Issue depends on _guidCertificate, which the constructor taking only a document
 * leaves unset.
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
    public class AccountingCatalog: DocumentAccountingCatalog, IFiscalDocument
    {
        /// <summary>
        /// XSLT para la cadena original
        /// </summary>
        public const String kFileNameXSLT1_1 = "CatalogoCuentas_1_1.xslt";

        /// <summary>
        /// Stylesheet folder from the "PathXSLT" setting, joined with kFileNameXSLT1_1 on every
        /// GetOriginalString call.
        /// </summary>
        protected readonly String _pathXSLT;
        /// <summary>
        /// Kept for its timeZone, used by validation and by SerializeAccountingCatalog.
        /// </summary>
        protected readonly ControlTagSaci _controlTag;
        /// <summary>
        /// Selects the certificate Issue loads, together with the document's RFC.
        /// </summary>
        protected readonly System.Guid _guidCertificate;



		/// <summary>
		/// Builds the object without a Catalogo_1_1 instance; only index name, document Guid and
		/// time zone reach the base.
		/// </summary>
		public AccountingCatalog(String indexName, System.Guid guidCertificate, System.Guid guidDocument,ControlTagSaci controlTag)
            : base(indexName, guidDocument,controlTag.timeZone)
		{
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
		}

        /// <summary>
        /// Reads the XSLT folder but leaves _guidCertificate at its default, so Issue needs the
        /// constructor that takes it.
        /// </summary>
        public AccountingCatalog(String indexName, System.Guid guidDocument, Catalogo_1_1 document,ControlTagSaci controlTag)
            : base(indexName, guidDocument,document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
        }

        /// <summary>
        /// Takes both document and certificate Guid, so the instance can be issued directly.
        /// </summary>
        public AccountingCatalog(String indexName, System.Guid guidCertificate, System.Guid guidDocument, Catalogo_1_1 document,ControlTagSaci controlTag)
            : base(indexName, guidDocument, document,controlTag.timeZone)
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
                // A validation error becomes ExceptionDSL code 12023. Every exception is logged as
                // "AccountingCatalog.PreIssue" and rethrown.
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
                // Issue stops here with code 12023 before touching the certificate if the document
                // fails validation.
                ValidateXMLResponse response = ValidateDocument(_controlTag.timeZone);

                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");

                string xmlBase = response.xmlValid;
                // The U+FEFF character and surrounding whitespace are removed only from the XSLT
                // input; xmlBase itself stays as validated.
                String originalString = this.GetOriginalString(xmlBase.Trim().Replace("\uFEFF", ""));

                // Lookup uses the index name, _guidCertificate and the catalog's RFC; GetDocument
                // is called again inside the try to get the Certificado.
                DocumentCertificate certificateDocument = new DocumentCertificate(this._indexName, _guidCertificate, this._document.RFC);
                certificateDocument.GetDocument();

                // A wrong password or invalid certificate yields ExceptionDSL code 12001, before
                // any file is written.
                ValidateCerResponse responseCert = certificateDocument.ValidateDocument(password);

                if (responseCert.HasError)
                    throw new ExceptionDSL(responseCert.GetErrorMessageFromArray(responseCert.ErrorMessage), "12001");

                // Both temporary names share one new Guid and no folder, so they resolve against
                // the working directory.
                Guid tempGuid = Guid.NewGuid();
                String pathKey = tempGuid.ToString() + ".key";
                String pathXml = tempGuid.ToString() + ".xml";

                try
                {

                    String signature = "";

                    Certificado cert = (Certificado)certificateDocument.GetDocument();

                    // The Base64 LlavePrivada is decoded and written to pathKey, since
                    // MakeSignaturePKI reads the key from a file path with the password.
                    byte[] privateKey = Convert.FromBase64String(cert.LlavePrivada);

                    MakeCert.WriteCertificate(pathKey, privateKey);

                    DSLCommon.Utilities.FileUtils file = new DSLCommon.Utilities.FileUtils("", pathXml);
                    file.Write(xmlBase);

                    signature = BLCryptographicService.MakeSignaturePKI(originalString, pathKey, password);

                    // The serial number, signature and public certificate are written onto
                    // _document, so the later validation and serialization see them.
                    this._document.noCertificado = cert.CertificateInf.SerialNumber;
                    this._document.Sello = signature;
                    this._document.Certificado = cert.LlavePublica;

                }
                catch (Exception ex)
                {
                    // Logged here and again by the outer catch after the rethrow.
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AccountingCatalog.Issue", null));
                    throw ex;
                }
                finally
                {
                    // Removes the key and XML files on success and failure alike.
                    File.Delete(pathKey);
                    File.Delete(pathXml);
                }

                // Validates the document again now that the signature fields are present; errors
                // give code 12023.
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
            // Combines the configured folder with "CatalogoCuentas_1_1.xslt" and passes that path
            // and the XML to generaCadenaOriginal.
            String xsltPath = Path.Combine(_pathXSLT, kFileNameXSLT1_1);

            return ComprobanteXML.generaCadenaOriginal(xsltPath, xml);
        }

        public String GetOriginalStringComprobante()
        {
            // Serializes the current _document with the control tag's time zone and transforms it
            // with the same stylesheet.
            return GetOriginalString(FiscalDocumentSerializer.SerializeAccountingCatalog(_document, _controlTag.timeZone));
        }
        
        /// <summary>
        /// The xml argument is not used; the result is always an empty string.
        /// </summary>
        public String GetOriginalStringTimbreFiscal(string xml)
        {
            return "";
        }

        /// <summary>
        /// Returns null for every instance.
        /// </summary>
        public TimbreFiscalDigital GetTimbreFiscal()
        {
            return null;
        }
    }
}
