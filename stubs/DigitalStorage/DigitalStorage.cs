// Stand-in for the application server's document store library "ADD" (DigitalStorage, not part
// of this project): storage kind per company, document statuses, metadata and searches.
using System;
using System.Collections.Generic;
using DSLCommon;
using SaciEntities.Indexer;

namespace DigitalStorage
{
    public interface IDigitalStorage
    {
        QueryViewerRows SearchDocument(string indexName, string query);
        MetadataEstatus GetDocumentStatus(string guidSession, string guidDocument);
        void SetMetadataApp(string guidSession, string guidDocument, MetadataAppType appType, string value);
        MetadataType GetDocumentType(string guidSession, string guidDocument);
        string GetXMLDocument(string guidSession, string guidDocument);
        IEnumerable<DocumentRef> GetAssociatedDocuments(string guidSession, string guidDocument);
        DSLCommon.CFD.Comprobante GetComprobanteCFD(string guidSession, string guidDocument);
        List<MetadataField> GetDocFieldsUniqueInPeriod(string guidSession, string[] fields, string query);
        List<string> GetDocFieldsInPeriod(string guidSession, string field, string query, int fromDoc, int toDoc);
        IEnumerable<List<string>> GetDocumentFieldValues(string guidSession, string field, List<string> values, List<string> fields);
        string IndexDirectory_worker(Dictionary<string, object> parameters);
    }

    /// <summary>The SQL store of the documents (the other kind is the "Lucene" index).</summary>
    public class DigitalStorage : IDigitalStorage
    {
        public QueryViewerRows SearchDocument(string indexName, string query) => throw new NotImplementedException();
        public MetadataEstatus GetDocumentStatus(string guidSession, string guidDocument) => throw new NotImplementedException();
        public void SetMetadataApp(string guidSession, string guidDocument, MetadataAppType appType, string value) => throw new NotImplementedException();
        public MetadataType GetDocumentType(string guidSession, string guidDocument) => throw new NotImplementedException();
        public string GetXMLDocument(string guidSession, string guidDocument) => throw new NotImplementedException();
        public IEnumerable<DocumentRef> GetAssociatedDocuments(string guidSession, string guidDocument) => throw new NotImplementedException();
        public DSLCommon.CFD.Comprobante GetComprobanteCFD(string guidSession, string guidDocument) => throw new NotImplementedException();
        public List<MetadataField> GetDocFieldsUniqueInPeriod(string guidSession, string[] fields, string query) => throw new NotImplementedException();
        public List<string> GetDocFieldsInPeriod(string guidSession, string field, string query, int fromDoc, int toDoc) => throw new NotImplementedException();
        public IEnumerable<List<string>> GetDocumentFieldValues(string guidSession, string field, List<string> values, List<string> fields) => throw new NotImplementedException();
        public string IndexDirectory_worker(Dictionary<string, object> parameters) => throw new NotImplementedException();

        public MetadataType GetDocumentTypeWOSession(string indexName, string guidDocument) => throw new NotImplementedException();
        public string GetXMLString(string indexName, string guidDocument) => throw new NotImplementedException();
        public string GetMetadataAppWOSession(string indexName, string guidDocument, MetadataAppType appType) => throw new NotImplementedException();
        public void SetMetadataAppWOSession(string indexName, string guidDocument, MetadataAppType appType, string value) => throw new NotImplementedException();
        public void SetReferenceWOSession(string indexName, string guidDocument, MetadataDocumentRef reference, int direction) => throw new NotImplementedException();
        public Certificado getCertificateComplete(string guidSession, string guidCertificate) => throw new NotImplementedException();
        public Certificado getCertificateCompleteWOSession(string indexName, string guidCertificate, string rfc) => throw new NotImplementedException();
        public void SaveUpdateDocumentStatus(string indexName, StorageBaseEntities.DocumentStatus status, string sqlDocumentType) => throw new NotImplementedException();
        public void SaveUpdateDocumentStatusError(ExceptionDSL error, string indexName, string guidDocument, string sqlDocumentType) => throw new NotImplementedException();
        public StorageBaseEntities.DocumentStatus GetDocumentStatusError(string indexName, string guidDocument) => throw new NotImplementedException();
    }

    public static class StorageTypeList
    {
        /// <summary>Name of the storage the company (index) uses: "Lucene" or the SQL store.</summary>
        public static string getActualStorageName(string indexName, string key, bool refresh = false) => throw new NotImplementedException();
    }

    /// <summary>Status of a document in the "Lucene" index.</summary>
    public class DocumentStatusDS
    {
        public DocumentStatusDS(Guid guidDocument, string indexName) { }

        public Context.DocumentStatus GetDocumentStatus() => throw new NotImplementedException();
        public void SaveUpdateDocumentStatus(MetadataEstatus status) => throw new NotImplementedException();
        public void SaveUpdateDocumentOnlyStatus(MetadataEstatus status) => throw new NotImplementedException();
        public void SaveUpdateDocumentStatusError(ExceptionDSL error) => throw new NotImplementedException();
    }

    /// <summary>The stored metadata record of a document.</summary>
    public class Metadata
    {
        public string GuidDocument { get; set; }
        public object MetadataApp { get; set; }
    }

    /// <summary>A document of a company index and its metadata.</summary>
    public class MetadataDocument
    {
        protected string _indexName;

        public Guid GuidDocument { get; set; }

        public MetadataDocument(string indexName, Guid guidDocument)
        {
            _indexName = indexName;
            GuidDocument = guidDocument;
        }

        public Metadata GetMetadata() => throw new NotImplementedException();
        public T GetMetadataApp<T>(MetadataAppType appType) => throw new NotImplementedException();
        public Metadata DesserializeMetadata(string metadata) => throw new NotImplementedException();
        public void SetMetadata() => throw new NotImplementedException();
        public void SetMetadata(bool overwrite) => throw new NotImplementedException();
        public void SetMetadata(string folder) => throw new NotImplementedException();
        public void SetMetadata(string folder, bool overwrite) => throw new NotImplementedException();
        public void SetMetadata(MetadataEstatus status, bool overwrite) => throw new NotImplementedException();
        public void SetMetadata(MetadataEstatus status, MetadataType type, bool overwrite) => throw new NotImplementedException();
        public void SetMetadataApp(MetadataAppParam param) => throw new NotImplementedException();
        public void AddReference(MetadataDocumentRef reference) => throw new NotImplementedException();
        public void SetMetadataAppAccounting(AdditionalAccounting additional) => throw new NotImplementedException();
        public void SetMetadataAppDoctoDigital(AdditionalDoctoDigital additional) => throw new NotImplementedException();
    }

    public class DocumentRef
    {
        public string GuidDocument { get; set; }
        public MetadataType DocumentType { get; set; }
    }

    public class MetadataField
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

namespace DigitalStorage.Context
{
    public class DocumentStatus
    {
        public int Status { get; set; }
    }
}

namespace DigitalStorage.Interface
{
    public interface IDocument
    {
        object GetDocument();
    }
}

namespace StorageBaseEntities
{
    using TimeZone = SaciEntities.Etc.TimeZone;

    /// <summary>A field of a document in the index (the same record as the Indexer's).</summary>
    public class IndexTerm : Indexer.Implement.Index.IndexTerm { }

    public class DocumentStatus
    {
        public Guid DocumentGuid { get; set; }
        public int Status { get; set; }
        public string iError { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>A document of the SQL store and its metadata.</summary>
    public class MetadataDocument : global::DigitalStorage.MetadataDocument
    {
        public MetadataDocument(string indexName, Guid guidDocument) : base(indexName, guidDocument) { }

        public object GetDocument() => throw new NotImplementedException();
        public void SetDocumentBody() => throw new NotImplementedException();
        public Guid IsDuplicated(ref Dictionary<string, Guid> hashes) => throw new NotImplementedException();
    }

    public class DocumentCFD : MetadataDocument
    {
        public DocumentCFD(string indexName, Guid guidDocument, DSLCommon.CFD.Comprobante document, TimeZone timeZone) : base(indexName, guidDocument) { }
    }

    public class DocumentComprobante : MetadataDocument
    {
        public DocumentComprobante(string indexName, Guid guidDocument, string content) : base(indexName, guidDocument) { }
        public DocumentComprobante(string indexName, Guid guidDocument, string guidSession, string content) : base(indexName, guidDocument) { }

        public void SetDocument(string xml) => throw new NotImplementedException();
        public void SetDocumentToMetadata(string xml) => throw new NotImplementedException();
    }

    public class DocumentCertificate : MetadataDocument
    {
        public DocumentCertificate(string indexName, Guid guidDocument, string rfc) : base(indexName, guidDocument) { }
        public DocumentCertificate(string indexName, Guid guidDocument, string rfc, Certificado certificate) : base(indexName, guidDocument) { }

        public void LockDocument(bool locked) => throw new NotImplementedException();
        public ValidateCerResponse ValidateDocument(string password) => throw new NotImplementedException();
    }

    public class DocumentOther : MetadataDocument
    {
        public DocumentOther(string indexName, Guid guidDocument, Document document) : base(indexName, guidDocument) { }
    }
}
