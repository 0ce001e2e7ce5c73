/*
 * Seals and stamps one fiscal document whose data come from request parameters, then writes its
 * metadata to the store. The constructor reads the index name, document guid, type and app type,
 * and takes the control tag from the session, or builds a reduced one when the session lookup
 * fails. A CFDI goes through Documents.CFDI. A withholding is sealed here with the stored
 * certificate and stamped through the withholding service, and the resulting XML is kept in
 * _retenciones. The metadata methods use whichever of _retenciones or _cfdi was set, so Issue,
 * Stamp or another call that loads the CFDI must run first on the same instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using DSLCommon;
using SaciEntities.Sessions;
using SaciEntities.Sessions.Etc;
using Stamping.BusinessLayer;

namespace CFDStamp.DoctoDigital
{
    /// <summary>
    /// A fiscal document described by request parameters (session/indexname, session/id,
    /// document/id, document/type, document/xml): issues (seals) it, stamps it at the PAC and
    /// writes its metadata. A CFDI goes through Documents.CFDI; a withholding (type Retencion*)
    /// is sealed here and stamped through the PAC's withholding service.
    /// </summary>
    public class DoctoBase
    {
        /// <summary>
        /// Protected, so subclasses can read any other request value.
        /// </summary>
        protected readonly DocumentParameters _parameters;

        private readonly string _indexName;
        private readonly Guid _guidDocument;
        private readonly ControlTagSaci _controlTag;
        private readonly SaciEntities.Sessions.Type _appType;
        private readonly bool _isRetenciones;
        /// <summary>
        /// One configuration client per instance, queried for PathXSLT, URLRetenciones and the
        /// timbre XSLT file name.
        /// </summary>
        private readonly SaciReferences.ConfigurationServices.ConfigurationClient _config = new SaciReferences.ConfigurationServices.ConfigurationClient();

        /// <summary>The document as the store keeps it: Documents.CFDI, or the withholding's XML.</summary>
        private Documents.CFDI _cfdi;
        /// <summary>
        /// Set only on the withholding path, by Issue or Stamp; SetMetadata tests it for null to
        /// pick the branch.
        /// </summary>
        private DigitalStorage.Documents.DocumentComprobante _retenciones;

        public DoctoBase(DocumentParameters parameters)
        {
            _parameters = parameters;
            _indexName = parameters.GetParameterValue("session", "indexname");
            // The Guid constructor throws when document/id is missing or malformed, so
            // construction fails before any session lookup.
            _guidDocument = new Guid(parameters.GetParameterValue("document", "id"));
            // The test is a case-insensitive prefix test: a type of "RetencionesPago" gives true,
            // and a missing type becomes "", which gives false and selects the CFDI path.
            _isRetenciones = (parameters.GetParameterValue("document", "type") ?? "").StartsWith("retencion", StringComparison.OrdinalIgnoreCase);
            // The TryParse result is ignored; when apptype does not parse, _appType keeps the
            // enum's zero value.
            Enum.TryParse(parameters.GetParameterValue("session", "apptype"), out _appType);
            ObSession session = null;
            try
            {
                session = new SaciReferences.SessionsServices.SessionServicesClient().GetValueObSession(new Session { guid = parameters.GetParameterValue("session", "id") }, "ObSession");
            }
            catch (Exception ex)
            {
                // Any lookup error is only logged, so session stays null and the fallback below is
                // used.
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("NoCatched: " + ex.Message);
            }
            // The fallback carries only the index name as GuidDSL and an empty TimeZone, with no
            // other session data.
            _controlTag = session?.ControlTagSaci ?? new ControlTagSaci { GuidDSL = _indexName, timeZone = new SaciEntities.Etc.TimeZone() };
        }

        /// <summary>The document's XML: the parameter, or the stored one when the parameter is empty.</summary>
        private string Xml
        {
            get
            {
                string xml = _parameters.GetParameterValue("document", "xml");
                // Every access repeats this step, so an empty parameter means a read from the
                // store each time.
                return string.IsNullOrEmpty(xml) ? new DigitalStorage.DigitalStorage().GetXMLString(_indexName, _guidDocument.ToString()) : xml;
            }
        }

        private Documents.CFDI LoadCFDI(Guid guidCertificate)
        {
            // Trim and removing every U+FEFF byte order mark keep a leading BOM or whitespace from
            // breaking deserialization.
            var comprobante = Serializer.DeserializeObject<DSLCommon.CFDI.Comprobante>(Xml.Trim().Replace("\uFEFF", ""));
            // Assigning _cfdi here is what later lets SetMetadata and SetAdditionalMetadata work
            // on the CFDI path.
            return _cfdi = new Documents.CFDI(_indexName, guidCertificate, _guidDocument, comprobante, _controlTag, false, _appType);
        }

        /// <summary>Seals the document with the certificate of the parameters (certificate/id, certificate/password).</summary>
        public void Issue()
        {
            Guid guidCertificate = new Guid(_parameters.GetParameterValue("certificate", "id"));
            string password = _parameters.GetParameterValue("certificate", "password");
            if (!_isRetenciones)
            {
                LoadCFDI(guidCertificate).Issue(password);
                return;
            }
            XDocument xml = XDocument.Parse(Xml);
            XElement root = xml.Root;
            // First throws when no Emisor element exists; a missing RfcE attribute casts to a null
            // rfc.
            string rfc = (string)root.Descendants().First(e => e.Name.LocalName == "Emisor").Attribute("RfcE");
            var certificate = new DigitalStorage.Documents.DocumentCertificate(_indexName, guidCertificate, rfc);
            Certificado stored = (Certificado)certificate.GetDocument();
            ValidateCerResponse validation = certificate.ValidateDocument(password);
            if (validation.HasError)
                throw new ExceptionDSL(validation.GetErrorMessageFromArray(validation.ErrorMessage), "12001");
            // NoCertificado and Certificado are set before the original string is built, so the
            // seal is computed over the document as it will be kept.
            root.SetAttributeValue("NoCertificado", stored.CertificateInf.SerialNumber);
            root.SetAttributeValue("Certificado", stored.LlavePublica);
            string originalString = ComprobanteXML.GetCadenaOriginal(_config.GetValue("Fiscal", "AppSettings", "PathXSLT"), xml.ToString(), (string)root.Attribute("Version"), MetadataType.RETENCIONES);
            // MakeSignaturePKI takes a key file path, so the private key is written to a uniquely
            // named file under a relative path.
            string keyFile = Guid.NewGuid() + ".key";
            MakeCert.WriteCertificate(keyFile, Convert.FromBase64String(stored.LlavePrivada));
            try
            {
                root.SetAttributeValue("Sello", BLCryptographicService.MakeSignaturePKI(originalString, keyFile, password));
            }
            finally
            {
                // The key file is deleted even when signing throws.
                File.Delete(keyFile);
            }
            // DisableFormatting keeps the serializer from adding indentation to the sealed XML.
            _retenciones = new DigitalStorage.Documents.DocumentComprobante(_indexName, _guidDocument, xml.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>Stamps the stored (issued) document at the PAC and keeps its timbre fiscal digital in it.</summary>
        public void Stamp()
        {
            if (!_isRetenciones)
            {
                // No certificate is needed to stamp, hence Guid.Empty.
                LoadCFDI(Guid.Empty).Stamping();
                return;
            }
            // Xml is read again here, so this uses the parameter or the stored XML, not the
            // in-memory result of Issue.
            XDocument xml = XDocument.Parse(Xml);
            var client = new RetencionesService.RetencionesStamping { Url = _config.GetValue("Fiscal", "AppSettings", "URLRetenciones") };
            RetencionesService.getStampResult result;
            try
            {
                result = client.getStamp(Serializer.DeserializeObject<RetencionesService.Retenciones>(xml.ToString()), new GetStampedControlTag().getStampedControlTagRetenciones(_controlTag));
            }
            catch (SoapException ex)
            {
                // The fault message is split at its first dash: "301 - Sello inválido" gives code
                // "301", converted through DSLErrorConvert, and the text "Sello inválido"; a
                // message with no dash keeps its full text with code 1100.
                string[] message = ex.Message.Split(new[] { '-' }, 2);
                throw message.Length == 2 ? new ExceptionDSL(message[1].Trim(), DSLErrorHandler.DSLErrorConvert(message[0].Trim()).Code, ex)
                    : new ExceptionDSL(ex.Message, "1100", ex);
            }
            XNamespace ns = xml.Root.Name.Namespace;
            // Complemento is looked up in the root's namespace and appended at the end of the root
            // if absent, so the timbre always lands inside one.
            XElement complemento = xml.Root.Element(ns + "Complemento");
            if (complemento == null)
                xml.Root.Add(complemento = new XElement(ns + "Complemento"));
            // The TFD is serialized with the control tag's time zone before it is parsed and
            // added.
            complemento.Add(XElement.Parse(FiscalDocumentSerializer.SerializeTimbreFiscalDigital(result.TFD, _controlTag.timeZone)));
            _retenciones = new DigitalStorage.Documents.DocumentComprobante(_indexName, _guidDocument, xml.ToString(SaveOptions.DisableFormatting));
        }

        public void SetMetadata(MetadataEstatus status, bool overwrite)
        {
            if (_retenciones != null)
            {
                _retenciones.SetMetadata(status, overwrite);
                // A withholding also gets the "type" term Retenciones, so it can be told apart
                // from a CFDI.
                DigitalStorage.Store.Set(_indexName, _guidDocument.ToString(), "type", "Retenciones");
            }
            else
                _cfdi.SetMetadata(status, overwrite);
        }

        /// <summary>The document with its terms, and the metadata parameters (metadata/*) as terms of it.</summary>
        public void SetAdditionalMetadata()
        {
            var terms = _parameters.GetParameterItems("metadata").Select(p => DigitalStorage.DigitalStorage.Term(p.Key, p.Value)).ToList();
            if (_retenciones != null)
            {
                _retenciones.SetMetadata(true);
                terms.Add(DigitalStorage.DigitalStorage.Term("type", "Retenciones"));
            }
            else
                _cfdi.SetMetadata(true);
            // For a withholding the list always holds at least the type term, so Set always runs;
            // for a CFDI it runs only when metadata parameters exist.
            if (terms.Any())
                DigitalStorage.Store.Set(_indexName, _guidDocument.ToString(), terms.ToArray());
        }

        public void SetAdditionalMetadataToStamp()
        {
            SetAdditionalMetadata();
        }

        /// <summary>The seal of the document of the parameters.</summary>
        public string GetSello()
        {
            // Matches the root's attribute name case-insensitively, so Sello or sello both match;
            // with none, the cast gives null.
            return (string)XElement.Parse(Xml).Attributes().FirstOrDefault(a => a.Name.LocalName.ToLowerInvariant() == "sello");
        }

        public string GetOriginalStringComprobante()
        {
            string xml = Xml;
            XElement root = XElement.Parse(xml);
            // The root name is checked too, so a Retenciones document is recognized even when the
            // type parameter is missing.
            if (_isRetenciones || root.Name.LocalName == "Retenciones")
                return ComprobanteXML.GetCadenaOriginal(_config.GetValue("Fiscal", "AppSettings", "PathXSLT"), xml, (string)root.Attribute("Version"), MetadataType.RETENCIONES);
            return LoadCFDI(Guid.Empty).GetOriginalStringComprobante();
        }

        public string GetOriginalStringTimbreFiscal()
        {
            // First throws when the document has no TimbreFiscalDigital, that is, when it has not
            // been stamped.
            XElement timbre = XElement.Parse(Xml).Descendants().First(e => e.Name.LocalName == "TimbreFiscalDigital");
            return ComprobanteXML.generaCadenaOriginal(Path.Combine(_config.GetValue("Fiscal", "AppSettings", "PathXSLT"), _config.GetValue("Fiscal", "AppSettings", "fileNameTimbreFiscalXSLT")), timbre.ToString());
        }
    }
}
