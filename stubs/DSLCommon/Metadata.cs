// Stand-in for the application server's DSLCommon library (not part of this project):
// application metadata of stored documents, references between documents and stored files.
using System.Xml;

namespace DSLCommon
{
    /// <summary>A value to write into one application metadata slot of a document.</summary>
    public class MetadataAppParam
    {
        public MetadataAppType AppType { get; set; }
        public object ValueProperty { get; set; }
    }

    public class ReferenceApp { public string Value { get; set; } }
    public class NotesApp { public string Value { get; set; } }
    public class UserResponsibleApp { public string Value { get; set; } }
    public class ProcessApp { public string Value { get; set; } }

    /// <summary>A reference from one stored document to another.</summary>
    public class MetadataDocumentRef
    {
        public string Guid { get; set; }
        public string Comment { get; set; }
        public MetadataDocumentRefAggregationType AggregationType { get; set; }
        public MetadataDocumentRefApplicationType ApplicationType { get; set; }
    }

    public enum MetadataDocumentRefAggregationType
    {
        TsSimple,
        OneToOne
    }

    public enum MetadataDocumentRefApplicationType
    {
        Vinculado,
        CancelarUUID
    }

    /// <summary>A stored file that is not a fiscal document (e.g. a PDF), as its body.</summary>
    public class Document
    {
        public XmlElement Body { get; set; }
        public bool Compressed { get; set; }
        public string Size { get; set; }
        public DocumentType Type { get; set; }
    }

    public enum DocumentType
    {
        PDF,
        XML
    }
}
