// Stand-in for the application server's SaciReferences library (not part of this project):
// client of the document store service at <SaciEndPoint>digitalstorage and its data types.
using System.Runtime.Serialization;
using System.ServiceModel;
using SaciEntities.Indexer;

namespace SaciReferences.DigitalStorageServices
{
    [ServiceContract(ConfigurationName = "DigitalStorageServices.IDigitalStorageServices")]
    public interface IDigitalStorageServices
    {
        /// <summary>
        /// Documents of the company index that match every quoted term of query ("field:value" or
        /// "field:[from TO to]"), sorted by sortField (descending when reverse), rows
        /// [beginRange, endRange) of the result. The callers pass "" for fields and false for
        /// wildcard.
        /// </summary>
        [OperationContract]
        QueryViewerRows SearchDocumentMultipleValues(string indexName, string query, string fields, bool wildcard, Paging paging, SortFieldType sortField, bool reverse);

        /// <summary>Adds each reference to the document with its Guid.</summary>
        [OperationContract]
        void SetReferences(string guidSession, MetadataDocumentRefs[] references);

        /// <summary>Removes the references with these guids from every document of the company.</summary>
        [OperationContract]
        void RemoveAllReferencesByGuid(string guidSession, string[] guids);

        /// <summary>
        /// One row per value: "1" and the requested fields of the document whose field has that
        /// value, or "0" when there is none.
        /// </summary>
        [OperationContract]
        string[][] GetDocumentFieldValues(string guidSession, string field, string[] values, string[] fields);

        [OperationContract]
        string GetXMLDocument(string guidSession, string guidDocument);
    }

    public class DigitalStorageClient : ClientBase<IDigitalStorageServices>, IDigitalStorageServices
    {
        public DigitalStorageClient() { }

        public QueryViewerRows SearchDocumentMultipleValues(string indexName, string query, string fields, bool wildcard, Paging paging, SortFieldType sortField, bool reverse)
            => Channel.SearchDocumentMultipleValues(indexName, query, fields, wildcard, paging, sortField, reverse);

        public void SetReferences(string guidSession, MetadataDocumentRefs[] references) => Channel.SetReferences(guidSession, references);

        public void RemoveAllReferencesByGuid(string guidSession, string[] guids) => Channel.RemoveAllReferencesByGuid(guidSession, guids);

        public string[][] GetDocumentFieldValues(string guidSession, string field, string[] values, string[] fields)
            => Channel.GetDocumentFieldValues(guidSession, field, values, fields);

        public string GetXMLDocument(string guidSession, string guidDocument) => Channel.GetXMLDocument(guidSession, guidDocument);
    }

    [DataContract]
    public class Paging
    {
        [DataMember] public int beginRange { get; set; }
        [DataMember] public int endRange { get; set; }
    }

    public enum SortFieldType
    {
        fecha
    }

    /// <summary>A reference to add: Guid is the document that gets it.</summary>
    [DataContract]
    public class MetadataDocumentRefs
    {
        [DataMember] public string Guid { get; set; }
        [DataMember] public MetadataDocumentRef Reference { get; set; }
    }

    [DataContract]
    public class MetadataDocumentRef
    {
        /// <summary>Guid of the referenced record (e.g. the accounting entry).</summary>
        [DataMember] public string Guid { get; set; }
        [DataMember] public string Comment { get; set; }
        [DataMember] public MetadataDocumentRefAggregationType AggregationType { get; set; }
        [DataMember] public MetadataDocumentRefApplicationType ApplicationType { get; set; }
    }

    public enum MetadataDocumentRefAggregationType
    {
        Related = 0
    }

    /// <summary>Stored by number: DigitalStorageDocStyleService.MetadataDocumentRefApplicationType reads the same values.</summary>
    public enum MetadataDocumentRefApplicationType
    {
        Accounting = 0,
        Contability = 1
    }
}
