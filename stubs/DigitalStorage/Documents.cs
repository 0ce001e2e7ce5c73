// Stand-in for the application server's document store library "ADD" (DigitalStorage, not part
// of this project): the stored documents of a company index, each kind with its model.
using System;
using System.Collections.Generic;
using System.IO;
using DSLCommon;
using DSLCommon.CFDI;
using TimeZone = SaciEntities.Etc.TimeZone;
using SaciReferences.ConfigurationServices;

namespace DigitalStorage.Documents
{
    /// <summary>A document of the company index (indexName) with its guid and its model.</summary>
    public abstract class DocumentBase<T> : MetadataDocument
    {
        protected T _document;
        protected readonly TimeZone _timeZone;
        protected readonly ConfigurationClient _config = new ConfigurationClient();

        protected DocumentBase(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument)
        {
            _timeZone = timeZone;
        }

        protected DocumentBase(string indexName, Guid guidDocument, T document, TimeZone timeZone) : this(indexName, guidDocument, timeZone)
        {
            _document = document;
        }

        protected override object Content { get => _document; set => _document = (T)value; }

        protected override string TypeName => typeof(T).Name;

        protected override object ContentOf(string xml) => typeof(T) == typeof(string) ? xml : (object)Serializer.DeserializeObject<T>(xml);

        /// <summary>Replaces the document and stores its body.</summary>
        public void SetDocument(T document)
        {
            _document = document;
            File.WriteAllText(Store.XmlFile(_indexName, GuidDocument.ToString()), Body);
        }

        /// <summary>The document in XML, checked to be well formed and against its schema, as xmlValid.</summary>
        public ValidateXMLResponse ValidateDocument(TimeZone timeZone)
        {
            var response = new ValidateXMLResponse();
            try
            {
                response.xmlValid = Body;
                System.Xml.Linq.XDocument.Parse(response.xmlValid);
                Store.ValidateSchema(response, (string)_config.GetValue("DigitalStorage", "AppSettings", "PathXSD"));
            }
            catch (Exception ex)
            {
                response.AddError(ex.Message);
            }
            return response;
        }
    }

    public class DocumentCFDI : DocumentBase<Comprobante>
    {
        public DocumentCFDI(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentCFDI(string indexName, Guid guidDocument, Comprobante document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }

        protected override string TypeName => "cfdi";
    }

    public class DocumentCFD : DocumentBase<DSLCommon.CFD.Comprobante>
    {
        public DocumentCFD(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentCFD(string indexName, Guid guidDocument, DSLCommon.CFD.Comprobante document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }

        protected override string TypeName => "cfd";
    }

    public class DocumentAccounting : DocumentBase<Polizas_1_1>
    {
        public DocumentAccounting(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentAccounting(string indexName, Guid guidDocument, Polizas_1_1 document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }
    }

    public class DocumentAccounting_1_3 : DocumentBase<PolizasSACI_1_3>
    {
        public DocumentAccounting_1_3(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentAccounting_1_3(string indexName, Guid guidDocument, PolizasSACI_1_3 document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }
    }

    public class DocumentBriefAccounting : DocumentBase<Balanza_1_1>
    {
        public DocumentBriefAccounting(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentBriefAccounting(string indexName, Guid guidDocument, Balanza_1_1 document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }
    }

    public class DocumentBriefAccounting_1_3 : DocumentBase<BalanzaSACI_1_3>
    {
        public DocumentBriefAccounting_1_3(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentBriefAccounting_1_3(string indexName, Guid guidDocument, BalanzaSACI_1_3 document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }
    }

    public class DocumentAccountingCatalog : DocumentBase<Catalogo_1_1>
    {
        public DocumentAccountingCatalog(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentAccountingCatalog(string indexName, Guid guidDocument, Catalogo_1_1 document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }
    }

    public class DocumentAccountingCatalog_1_3 : DocumentBase<CatalogoSACI_1_3>
    {
        public DocumentAccountingCatalog_1_3(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentAccountingCatalog_1_3(string indexName, Guid guidDocument, CatalogoSACI_1_3 document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }
    }

    public class DocumentAuxiliarCtas : DocumentBase<AuxiliarCtas>
    {
        public DocumentAuxiliarCtas(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentAuxiliarCtas(string indexName, Guid guidDocument, AuxiliarCtas document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }
    }

    public class DocumentAuxiliarCtas_1_3 : DocumentBase<AuxiliarCtasSACI_1_3>
    {
        public DocumentAuxiliarCtas_1_3(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentAuxiliarCtas_1_3(string indexName, Guid guidDocument, AuxiliarCtasSACI_1_3 document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }
    }

    public class DocumentAuxiliarFolios : DocumentBase<RepAuxFol>
    {
        public DocumentAuxiliarFolios(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentAuxiliarFolios(string indexName, Guid guidDocument, RepAuxFol document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }
    }

    public class DocumentAuxiliarFolios_1_3 : DocumentBase<RepAuxFolSACI_1_3>
    {
        public DocumentAuxiliarFolios_1_3(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentAuxiliarFolios_1_3(string indexName, Guid guidDocument, RepAuxFolSACI_1_3 document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }
    }

    public class DocumentDoctoDigital_1_0 : DocumentBase<DoctoDigital_1_0>
    {
        public DocumentDoctoDigital_1_0(string indexName, Guid guidDocument, TimeZone timeZone) : base(indexName, guidDocument, timeZone) { }
        public DocumentDoctoDigital_1_0(string indexName, Guid guidDocument, DoctoDigital_1_0 document, TimeZone timeZone) : base(indexName, guidDocument, document, timeZone) { }

        protected override string TypeName => "DPIVA";
    }

    public class DocumentAcuse : DocumentBase<Acuse>
    {
        /// <summary>Search of the company index.</summary>
        protected readonly IDigitalStorage _serviceIndex = new DigitalStorage();

        public ValidateXMLResponse ValidateDocument() => ValidateDocument(_timeZone);

        public DocumentAcuse(string indexName, Guid guidDocument) : base(indexName, guidDocument, null) { }
        public DocumentAcuse(string indexName, Guid guidDocument, Acuse document) : base(indexName, guidDocument, document, null) { }
    }

    public class DocumentCertificate : DocumentBase<Certificado>
    {
        private readonly string _rfc;

        public DocumentCertificate(string indexName, Guid guidDocument, string rfc) : base(indexName, guidDocument, null)
        {
            _rfc = rfc;
        }

        public DocumentCertificate(string indexName, Guid guidDocument, string rfc, Certificado certificate) : base(indexName, guidDocument, certificate, null)
        {
            _rfc = rfc;
        }

        protected override string TypeName => "Certificado";

        protected override string Body => null;

        protected override object Load() => Store.ReadCertificate(_indexName, GuidDocument.ToString());

        /// <summary>Records in the store whether the certificate is locked.</summary>
        public void LockDocument(bool locked) => Store.Set(_indexName, GuidDocument.ToString(), "locked", locked.ToString());

        /// <summary>Opens the key with the password and checks it against the certificate; the PFX of both.</summary>
        public ValidateCerResponse ValidateDocument(string password) => Store.ValidateCertificate((Certificado)GetDocument(), _rfc, password);
    }

    public class DocumentComprobante : DocumentBase<string>
    {
        public DocumentComprobante(string indexName, Guid guidDocument) : base(indexName, guidDocument, null) { }
        public DocumentComprobante(string indexName, Guid guidDocument, string document) : base(indexName, guidDocument, document, null) { }

        protected override string TypeName => null;
    }

    public class DocumentOther : DocumentBase<Document>
    {
        public DocumentOther(string indexName, Guid guidDocument, Document document) : base(indexName, guidDocument, document, null) { }
    }

    /// <summary>The metadata of any stored document.</summary>
    public class DocumentMetaData : MetadataDocument
    {
        public DocumentMetaData(Guid guidDocument, string indexName) : base(indexName, guidDocument) { }
    }
}
