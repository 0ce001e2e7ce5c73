using System;
using System.Collections.Generic;
using DSLCommon;

namespace CFDStamp
{
    /// <summary>
    /// Document to upload to the store: its file name and content, and for a certificate its key.
    /// </summary>
    [Serializable]
    public class UploadDocument
    {
        public string FileName { get; set; }
        public byte[] Document { get; set; }
        public byte[] ExtraDocument { get; set; }
    }

    /// <summary>
    /// Document to upload with metadata of the charging process.
    /// </summary>
    [Serializable]
    public class UploadDocumentMetadata : UploadDocument
    {
        public MetadataChargingProcess MetaData { get; set; }
    }

    /// <summary>
    /// Documents uploaded as one stream, with the session that uploads them.
    /// </summary>
    [Serializable]
    public class UploadDocumentMetadataStreaming
    {
        public string guidSession { get; set; }
        public bool notValidate { get; set; }
        public MetadataEstatus metadataStatus { get; set; }
        public List<UploadDocumentMetadata> uploadDocuments { get; set; }
    }

    /// <summary>
    /// Data of the charging process written into the metadata of the uploaded documents.
    /// </summary>
    [Serializable]
    public class MetadataChargingProcess
    {
        public string Observaciones { get; set; }
        public string Referencia { get; set; }
        public string Proceso { get; set; }
        public string Responsable { get; set; }
    }

    /// <summary>
    /// Digital document whose PSRDD status is asked for.
    /// </summary>
    public class DoctoDigitalStatusParameters
    {
        public string DocumentGuid { get; set; }
        public string FileName { get; set; }
        public string[][] ExtraData { get; set; }
    }

    /// <summary>
    /// PSRDD status of a digital document.
    /// </summary>
    public class DoctoDigitalStatusResult
    {
        public string DocumentGuid { get; set; }
        public int ProcessStatus { get; set; }
        public int DocumentStatus { get; set; }
        public int AcknowledgmentStatus { get; set; }
        public string OperationNum { get; set; }
        public string PdfAcknowledgmentGuid { get; set; }
        public string XmlAcknowledgmentGuid { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public string ErrorType { get; set; }
    }

    /// <summary>
    /// Result of removing a digital document from the PSRDD queue.
    /// </summary>
    public class DoctoDigitalStatusRemove
    {
        public string DocumentGuid { get; set; }
        public int Status { get; set; }
    }
}
