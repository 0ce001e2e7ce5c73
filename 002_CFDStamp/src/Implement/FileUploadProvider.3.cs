namespace CFDStamp.Implement
{
    using CFDStamp.Implement.Validation;
    using DSLCommon;
    using SaciEntities.Sessions.Etc;
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Cargador de documentos al Sistema de Almacenamiento Digital: the documents of one load,
    /// the session that loads them, and their validation.
    /// </summary>
    public partial class FileUploadProvider
    {
        private const string STR_COMPANY = "company";

        private readonly List<UploadDocument> _uploadDocuments;
        private readonly List<UploadDocumentMetadata> _uploadDocumentsMetadata;
        private readonly List<ValidationDocument> _listDocuments = new List<ValidationDocument>();
        private readonly ObSession _obSession;
        private readonly string _guidQueue;
        private MetadataChargingProcess _metaDataChargingProcess = new MetadataChargingProcess { Observaciones = "", Referencia = "", Proceso = "", Responsable = "" };
        /// <summary>Folder where the documents are written before SaveDocuments indexes them.</summary>
        private readonly string _tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private int _totalToProcess;
        private readonly MetadataEstatus metadataStatusEmitido = MetadataEstatus.Emitido;

        /// <summary>Status given to the stored documents of a load that is not of issued documents.</summary>
        public MetadataEstatus metadataStatus { get; set; }

        public List<ValidationDocument> ListDocuments
        {
            get { return _listDocuments; }
        }

        public FileUploadProvider(List<UploadDocument> documents, ObSession obSession) : this(documents, obSession, null)
        {
        }

        public FileUploadProvider(List<UploadDocument> documents, ObSession obSession, string guidQueue)
        {
            _uploadDocuments = documents;
            _obSession = obSession;
            _guidQueue = guidQueue;
        }

        public FileUploadProvider(List<UploadDocumentMetadata> documents, ObSession obSession, string guidQueue)
        {
            _uploadDocumentsMetadata = documents;
            _obSession = obSession;
            _guidQueue = guidQueue;
        }

        /// <summary>
        /// Validates each document of the load into ListDocuments.
        /// </summary>
        public void ValidateDocuments(bool notValidate, int isIssued)
        {
            throw new NotImplementedException();
        }

        public void ValidateDocumentsMetadata(bool notValidate, int isIssued)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Stores the documents of a load that was not validated.
        /// </summary>
        public void ProcessDocuments2()
        {
            throw new NotImplementedException();
        }

        public void ProcessDocumentsMetadata()
        {
            throw new NotImplementedException();
        }
    }
}
