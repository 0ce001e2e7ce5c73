/*
 * Validates and signs a period accounting-entries document of type Polizas_1_1 held by the
 * DocumentAccounting base. PreIssue only runs the base ValidateDocument check. Issue validates and
 * turns the validated XML into its original string through PolizasPeriodo_1_1.xslt. It then loads
 * and password-checks the certificate for _guidCertificate and the document's RFC, signs the
 * string, and writes serial number, signature and public certificate onto _document before
 * validating again. Every constructor reads the XSLT folder from the Fiscal/AppSettings "PathXSLT"
 * setting, but only two of the three set the _guidCertificate that Issue needs.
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
    public class Accounting: DocumentAccounting, IFiscalDocument
    {
        /// <summary>
        /// XSLT para la cadena original
        /// </summary>
        public const String kFileNameXSLT1_1 = "PolizasPeriodo_1_1.xslt";

        /// <summary>
        /// Folder holding the stylesheets; GetOriginalString joins it with kFileNameXSLT1_1, so a
        /// wrong setting surfaces only when a string is first generated.
        /// </summary>
        protected readonly String _pathXSLT;
        /// <summary>
        /// Supplies the timeZone passed to the base constructor, to every ValidateDocument call and
        /// to the serializer in GetOriginalStringComprobante.
        /// </summary>
        protected readonly ControlTagSaci _controlTag;
        /// <summary>
        /// Key used with the document's RFC to look the signing certificate up in Issue.
        /// </summary>
        protected readonly System.Guid _guidCertificate;
        
        /// <summary>
        /// Creates the object without a Polizas_1_1 instance; the base gets only the index name,
        /// document Guid and time zone.
        /// </summary>
        public Accounting(String indexName, System.Guid guidCertificate, System.Guid guidDocument,ControlTagSaci controlTag)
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
        public Accounting(String indexName, System.Guid guidDocument, Polizas_1_1 document,ControlTagSaci controlTag)
            : base(indexName, guidDocument, document,controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
        }

        /// <summary>
        /// Full form: takes both the document and the certificate Guid, so the instance can go
        /// straight to Issue.
        /// </summary>
        public Accounting(String indexName, System.Guid guidCertificate, System.Guid guidDocument, Polizas_1_1 document,ControlTagSaci controlTag)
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
                // Any validation error becomes ExceptionDSL code 12023. That and any other
                // exception is logged under "Accounting.PreIssue" and rethrown.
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
                // This first validation yields xmlValid, the XML text the signature is computed
                // over; nothing is signed if it reports errors.
                ValidateXMLResponse response = ValidateDocument(_controlTag.timeZone);

                if (response.HasError)
                    throw new ExceptionDSL(response.GetErrorMessageFromArray(response.ErrorMessage), "12023");

                string xmlBase = response.xmlValid;
                // Trimming and removing the U+FEFF byte-order-mark character gives the XSLT plain
                // XML. The untrimmed xmlBase is what gets written to the temporary file.
                String originalString = this.GetOriginalString(xmlBase.Trim().Replace("\uFEFF", ""));

                // The certificate is found by index name, _guidCertificate and the document's RFC.
                // GetDocument runs here and again inside the try, where its result is cast to
                // Certificado.
                DocumentCertificate certificateDocument = new DocumentCertificate(this._indexName, _guidCertificate, this._document.RFC);
                certificateDocument.GetDocument();

                // The password is checked before any key bytes reach disk; a failure raises
                // ExceptionDSL code 12001.
                ValidateCerResponse responseCert = certificateDocument.ValidateDocument(password);

                if (responseCert.HasError)
                    throw new ExceptionDSL(responseCert.GetErrorMessageFromArray(responseCert.ErrorMessage), "12001");
                
                // One fresh Guid names both temporary files, e.g. "<guid>.key" and "<guid>.xml".
                // They are relative paths in the working directory, so concurrent calls use
                // different names.
                Guid tempGuid = Guid.NewGuid();
                String pathKey = tempGuid.ToString() + ".key";
                String pathXml = tempGuid.ToString() + ".xml";

                try
                {

                    String signature = "";

                    Certificado cert = (Certificado)certificateDocument.GetDocument();

                    // LlavePrivada holds the key as Base64. The decoded bytes go to pathKey
                    // because MakeSignaturePKI takes a key file path plus the password.
                    byte[] privateKey = Convert.FromBase64String(cert.LlavePrivada);

                    MakeCert.WriteCertificate(pathKey, privateKey);

                    DSLCommon.Utilities.FileUtils file = new DSLCommon.Utilities.FileUtils("", pathXml);
                    file.Write(xmlBase);

                    signature = BLCryptographicService.MakeSignaturePKI(originalString, pathKey, password);

                    // These assignments change _document in place; the ValidateDocument call after
                    // the finally runs with them already filled in.
                    this._document.noCertificado = cert.CertificateInf.SerialNumber;
                    this._document.Sello = signature;
                    this._document.Certificado = cert.LlavePublica;

                }
                catch (Exception ex)
                {
                    // This inner handler logs and rethrows into the outer catch, which logs the
                    // same failure a second time.
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Accounting.Issue", null));
                    throw ex;
                }
                finally
                {
                    // Runs whether signing succeeded or threw, so both temporary files, including
                    // the decoded key, are removed before the method leaves this block.
                    File.Delete(pathKey);
                    File.Delete(pathXml);
                }

                // Second validation, after the signature fields are set; errors again give code
                // 12023.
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
            // With "PathXSLT" set to xslt, this yields xslt\PolizasPeriodo_1_1.xslt on Windows.
            String xsltPath = Path.Combine(_pathXSLT, kFileNameXSLT1_1);

            return ComprobanteXML.generaCadenaOriginal(xsltPath, xml);
        }

        public String GetOriginalStringComprobante()
        {
            // Serializes the current _document with the control tag's time zone, so the result
            // includes any fields Issue has already set.
            return GetOriginalString(FiscalDocumentSerializer.SerializeAccounting(_document, _controlTag.timeZone));
        }
        
        /// <summary>
        /// Ignores xml and always returns an empty string.
        /// </summary>
        public String GetOriginalStringTimbreFiscal(string xml)
        {
            return "";
        }

        /// <summary>
        /// Always null, so IFiscalDocument callers must allow for no TimbreFiscalDigital with this
        /// type.
        /// </summary>
        public TimbreFiscalDigital GetTimbreFiscal()
        {
            return null;
        }
    }
}
