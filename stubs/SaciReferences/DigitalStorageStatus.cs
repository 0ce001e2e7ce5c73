// Stand-in for the application server's SaciReferences library (not part of this project):
// the application status of a document as the document store service names it.
namespace SaciReferences.DigitalStorageServices
{
    /// <summary>Same values as DSLCommon.MetadataEstatus.</summary>
    public enum GetDocumentStatusResponseGetDocumentStatusResult
    {
        Provisional = 0,
        Initialized = 1,
        Issued = 2,
        Stamped = 3,
        Cancelled = 4,
        Error = 5,
        Queueing = 6
    }
}
