/*
 * Adds signing to an account-auxiliary fiscal document. It validates the stored document, builds
 * the original string from the validated XML through an XSLT stylesheet, and loads and checks a
 * certificate by its id and the document's RFC. It then signs the original string with the
 * certificate's private key and writes the certificate number, seal and public certificate back
 * into the document. PreIssue runs only the validation step, while Issue runs the whole sequence
 * and validates again after the seal is set. Every step uses the control tag's time zone, and
 * every failure is logged and rethrown.
 */
using DigitalStorage.Documents;
using DSLCommon;
using System;
using System.IO;
using System.Xml.Xsl;

namespace CFDStamp.Documents
{
    /// <summary>
    /// Implements IFiscalDocument on top of the base document type; _config, _document and
    /// _indexName are not declared here and come from that base.
    /// </summary>
    public class AuxiliarCtas : DocumentAuxiliarCtas, CFDStamp.Interface.IFiscalDocument
    {
        /// <summary>
        /// Folder of the stylesheets, read from configuration section Fiscal, AppSettings, key
        /// PathXSLT; GetOriginalString joins it with the file name constant.
        /// </summary>
        protected readonly string _pathXSLT;
        /// <summary>
        /// Kept for its timeZone, which the base constructor and every validation and serialization
        /// call here receive.
        /// </summary>
        protected readonly SaciEntities.Sessions.Etc.ControlTagSaci _controlTag;
        /// <summary>
        /// Id of the certificate record that Issue loads together with the document's RFC.
        /// </summary>
        protected readonly Guid _guidCertificate;
        /// <summary>
        /// A public const is copied into callers at compile time, so other assemblies that read it
        /// keep the old name until rebuilt.
        /// </summary>
        public const string kFileNameXSLT1_1 = "AuxiliarCtas_1_1.xslt";
        /// <summary>
        /// Sets all three fields, so an instance built here can go through Issue.
        /// </summary>
        public AuxiliarCtas(string indexName, Guid guidCertificate, Guid guidDocument, SaciEntities.Sessions.Etc.ControlTagSaci controlTag) :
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
        public AuxiliarCtas(string indexName, Guid guidDocument, DSLCommon.CFDI.AuxiliarCtas document, SaciEntities.Sessions.Etc.ControlTagSaci controlTag) :
            base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
        }
        /// <summary>
        /// Sets all three fields and hands the given document to the base, so Issue can sign it
        /// with the named certificate.
        /// </summary>
        public AuxiliarCtas(string indexName, Guid guidCertificate, Guid guidDocument, DSLCommon.CFDI.AuxiliarCtas document, SaciEntities.Sessions.Etc.ControlTagSaci controlTag) :
            base(indexName, guidDocument, document, controlTag.timeZone)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
        }

        /// <summary>
        /// Runs only the first step of Issue: no certificate is read and no signature field
        /// changes; an invalid document raises ExceptionDSL with code 12023 and the response's
        /// joined messages.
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
                // Every exception, including the ExceptionDSL above, is logged in the
                // ExceptionHandling category with its details and stack trace, then rethrown.
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AuxiliarCtas.PreIssue", null));
                throw ex;
            }
        }

        /// <summary>
        /// Order matters: the signature is computed over the original string of the XML validated
        /// before the seal fields are set, and the last validation checks the document after they
        /// are set.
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

                // The validated XML from the response, not a new serialization, is the source of
                // both the original string and the temporary XML file.
                string docXML = validateResponse.xmlValid;
                string cadenaOriginal = GetOriginalString(docXML.Trim().Replace("\uFEFF", ""));

                // The certificate is looked up by its id and by the RFC of the document being
                // signed.
                DigitalStorage.Documents.DocumentCertificate certificateQuery = new DigitalStorage.Documents.DocumentCertificate(_indexName, _guidCertificate, _document.RFC);
                // The result of this call is discarded; the certificate used for signing comes
                // from the second GetDocument call inside the try block.
                certificateQuery.GetDocument();
                // A failed password or certificate check raises ExceptionDSL with code 12001
                // before any temporary file is written.
                ValidateCerResponse validateCertificado = certificateQuery.ValidateDocument(password);
                if (validateCertificado.HasError)
                {
                    throw new ExceptionDSL(validateCertificado.GetErrorMessageFromArray(validateCertificado.ErrorMessage), "12001");
                }

                // One new GUID names both temporary files, so the key and XML of one run share a
                // base name and differ from any other run's.
                Guid tmpGuid = System.Guid.NewGuid();
                string fileNameKey = tmpGuid.ToString() + ".key";
                string fileNameXML = tmpGuid.ToString() + ".xml";

                try
                {
                    string sello = "";
                    // A stored object of another type makes this cast throw InvalidCastException,
                    // which the inner catch logs.
                    Certificado tmpCertificate = (DSLCommon.Certificado)certificateQuery.GetDocument();
                    // LlavePrivada holds the key as Base64; a malformed value throws
                    // FormatException and a null one ArgumentNullException.
                    byte[] privateKey = System.Convert.FromBase64String(tmpCertificate.LlavePrivada);
                    DSLCommon.MakeCert.WriteCertificate(fileNameKey, privateKey);

                    // I/O: Esta operacion se hace con el fin de almacenar el CFDI en un directorio temporalmente (todo el proceso es I/O)
                    DSLCommon.Utilities.FileUtils xmlFile = new DSLCommon.Utilities.FileUtils("", fileNameXML);
                    xmlFile.Write(docXML);

                    // Signs the original string with the key file written above and the same
                    // password that passed certificate validation.
                    sello = Stamping.BusinessLayer.BLCryptographicService.MakeSignaturePKI(cadenaOriginal, fileNameKey, password);
                    // These three assignments come after signing returns, so if anything before
                    // them throws, the document keeps its earlier values.
                    _document.noCertificado = tmpCertificate.CertificateInf.SerialNumber;
                    _document.Sello = sello;
                    _document.Certificado = tmpCertificate.LlavePublica;

                }
                catch (System.Exception ex)
                {
                    // Logged here and, after the rethrow, once more by the outer catch.
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AuxiliarCtas.Issue", null));
                    throw ex;
                }
                finally
                {
                    // The key and XML files are removed whether or not signing succeeded.
                    File.Delete(fileNameKey);
                    // Both names are relative, so they resolve against the process's current
                    // directory; File.Delete does not treat a missing file as an error.
                    File.Delete(fileNameXML);
                }

                // Validates the document now carrying noCertificado, Sello and Certificado; if
                // this fails, those fields stay set when ExceptionDSL 12023 is thrown.
                ValidateXMLResponse validateResponseComplete = ValidateDocument(_controlTag.timeZone);
                if (validateResponseComplete.HasError)
                {
                    throw new ExceptionDSL(validateResponseComplete.GetErrorMessageFromArray(validateResponseComplete.ErrorMessage), "12023");
                }
            }
            catch (System.Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "AuxiliarCtas.Issue", null));
                throw ex;
            }
        }

        /// <summary>
        /// Passes the full stylesheet path and the XML to generaCadenaOriginal; with PathXSLT set
        /// to C:\xslt the path is C:\xslt\AuxiliarCtas_1_1.xslt.
        /// </summary>
        public string GetOriginalString(string xml)
        {
            return ComprobanteXML.generaCadenaOriginal(Path.Combine(_pathXSLT, kFileNameXSLT1_1), xml);
        }

        /// <summary>
        /// Serializes the in-memory document with the control-tag time zone and builds its original
        /// string without validating it, unlike Issue.
        /// </summary>
        public string GetOriginalStringComprobante()
        {
            return GetOriginalString(FiscalDocumentSerializer.SerializeAuxiliarCtas(_document, _controlTag.timeZone));
        }

        /// <summary>
        /// Ignores xml and returns an empty string for this document type.
        /// </summary>
        public string GetOriginalStringTimbreFiscal(string xml)
        {
            return "";
        }

        /// <summary>
        /// Returns null, so callers going through IFiscalDocument must handle a missing
        /// TimbreFiscalDigital for this type.
        /// </summary>
        public DSLCommon.CFDI.TimbreFiscalDigital GetTimbreFiscal()
        {
            return null;
        }
    }
}
