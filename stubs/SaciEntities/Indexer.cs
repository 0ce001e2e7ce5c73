// Stand-in for the application server's SaciEntities library (not part of this project):
// a page of search results of the document store, and the acknowledgment states.
using System.Runtime.Serialization;

namespace SaciEntities.Indexer
{
    [DataContract]
    public class QueryViewerRows
    {
        /// <summary>One entry per document found: the JSON list of its index terms.</summary>
        [DataMember] public string[] rows { get; set; }
    }

    public enum StatusAck
    {
        Pending,
        Error,
        Cancel
    }
}
