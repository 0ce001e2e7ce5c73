// Stand-in for the application server's SaciReferences library (not part of this project):
// the document store's reference type as its document-style service describes it; a stored
// reference (JSON in the DocumentReferences index term) is read into it.
namespace SaciReferences.DigitalStorageDocStyleService
{
    public class MetadataDocumentRef
    {
        public string Guid { get; set; }
        public string Comment { get; set; }
        public MetadataDocumentRefApplicationType ApplicationType { get; set; }
    }

    /// <summary>Same values as DigitalStorageServices.MetadataDocumentRefApplicationType.</summary>
    public enum MetadataDocumentRefApplicationType
    {
        Accounting = 0,
        Contabilidad = 1
    }
}
