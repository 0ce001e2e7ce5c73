/*
 * Holds one load of uploaded documents for the session that loads them, as plain UploadDocument
 * items or as UploadDocumentMetadata items that carry their own charging-process data. A Validate
 * method runs first and turns each upload into a ValidationDocument in ListDocuments, with a new
 * guid and a typed result. ProcessDocumentsWithoutValidation then reads ListDocuments and skips
 * entries with no bytes or a code-99 result. It builds the storage document of the matching kind
 * for Lucene or the other store, checks duplicates by hash, sets metadata and writes through this
 * instance's temporary folder. Progress is reported in bands: 5 to 40 while validating, 40 to 70
 * while storing.
 */
namespace CFDStamp.Implement
{
    using CFDStamp.Implement.Validation;
    using DSLCommon;
    using SaciEntities.Sessions.Etc;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using DigitalStorage;

    /// <summary>
    /// Cargador de documentos al Sistema de Almacenamiento Digital: the documents of one load,
    /// the session that loads them, and their validation.
    /// </summary>
    public partial class FileUploadProvider
    {
        /// <summary>
        /// Storage name given to StorageTypeList.getActualStorageName, whose answer chooses between
        /// the Lucene document classes and the StorageBaseEntities ones.
        /// </summary>
        private const string STR_COMPANY = "company";

        /// <summary>
        /// Only one of these two lists is set, depending on the constructor, and the other stays
        /// null. ValidateDocuments therefore needs an UploadDocument constructor, and
        /// ValidateDocumentsMetadata needs the metadata one, or its foreach throws.
        /// </summary>
        private readonly List<UploadDocument> _uploadDocuments;
        private readonly List<UploadDocumentMetadata> _uploadDocumentsMetadata;
        /// <summary>
        /// Filled by the Validate methods. ProcessDocumentsMetadata swaps its contents group by
        /// group and restores them at the end.
        /// </summary>
        private readonly List<ValidationDocument> _listDocuments = new List<ValidationDocument>();
        private readonly ObSession _obSession;
        private readonly string _guidQueue;
        private MetadataChargingProcess _metaDataChargingProcess = new MetadataChargingProcess { Observaciones = "", Referencia = "", Proceso = "", Responsable = "" };
        /// <summary>Folder where the documents are written before SaveDocuments indexes them.</summary>
        private readonly string _tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Number of documents the current storing pass handles, used as the total of the 40 to 70
        /// progress band.
        /// </summary>
        private int _totalToProcess;
        /// <summary>
        /// Kept from the last Validate call so ProcessDocumentsMetadata can choose the matching
        /// storing path.
        /// </summary>
        private bool _notValidate;
        private readonly MetadataEstatus metadataStatusEmitido = MetadataEstatus.Emitido;

        /// <summary>Status given to the stored documents of a load that is not of issued documents.</summary>
        public MetadataEstatus metadataStatus { get; set; }

        /// <summary>
        /// Exposes the live list, not a copy, so callers see the results that the storing methods
        /// write into each ValidationDocument.
        /// </summary>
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
        /// Validates each document of the load into ListDocuments: an XML as ValidateReception does
        /// (against the session's RFC as receiver, or as issuer when isIssued is 1; only its header
        /// when notValidate), a certificate by its public part, any other file as an extra document.
        /// </summary>
        public void ValidateDocuments(bool notValidate, int isIssued)
        {
            _notValidate = notValidate;
            int count = 0;
            foreach (UploadDocument uploadDocument in _uploadDocuments)
            {
                _listDocuments.Add(ValidateDocument(uploadDocument, notValidate, isIssued));
                // Reported after each document with its 1-based count against the list total, in
                // the 5 to 40 band.
                SetPercentageProgress(_uploadDocuments.Count, 5, 40, ++count, "Validando");
            }
        }

        public void ValidateDocumentsMetadata(bool notValidate, int isIssued)
        {
            _notValidate = notValidate;
            int count = 0;
            // The results are added in the same order as _uploadDocumentsMetadata.
            // ProcessDocumentsMetadata relies on this to pair each result with its metadata by
            // index.
            foreach (UploadDocumentMetadata uploadDocument in _uploadDocumentsMetadata)
            {
                _listDocuments.Add(ValidateDocument(uploadDocument, notValidate, isIssued));
                SetPercentageProgress(_uploadDocumentsMetadata.Count, 5, 40, ++count, "Validando");
            }
        }

        private ValidationDocument ValidateDocument(UploadDocument uploadDocument, bool notValidate, int isIssued)
        {
            // Each upload gets a new guid here, including one that storing later finds to be a
            // duplicate.
            ValidationDocument validationDocument = new ValidationDocument
            {
                GuidDocument = Guid.NewGuid().ToString(),
                FileName = uploadDocument.FileName,
                Document = uploadDocument.Document,
                ExtraDocument = uploadDocument.ExtraDocument
            };
            // A null FileName counts as having no extension, so it falls to the extra-document
            // branch. The comparison is lowercase, so .XML and .Cer also match.
            string extension = Path.GetExtension(uploadDocument.FileName ?? "").ToLowerInvariant();
            try
            {
                if (extension == ".xml")
                {
                    // The bytes are re-encoded to Base64 because Validate takes the XML in that
                    // form. The session's RFC is the one checked.
                    validationDocument.Result = ValidateReception.Validate(Convert.ToBase64String(uploadDocument.Document), _obSession.ControlTagSaci.Rfc, notValidate, isIssued);
                    // The store keeps a CFD 2.x as CFD and a CFDI (stamped) as Reporte.
                    if (validationDocument.Result.documentType == MetadataType.CFDI_Version_2_2_or_Previous)
                        validationDocument.Result.documentType = MetadataType.CFD;
                    else if (validationDocument.Result.documentType == MetadataType.CFDI)
                        validationDocument.Result.documentType = MetadataType.Reporte;
                }
                else if (extension == ".cer")
                {
                    // Called only so that an unreadable certificate throws; the parsed result is
                    // discarded, and a bad .cer ends in the catch with code 99.
                    Certificate.PublicCertificateSAT.ParserPublicCertificate(Convert.ToBase64String(uploadDocument.Document));
                    validationDocument.Result = new ValidationResult { documentType = MetadataType.Certificado, IsValid = true, ValidationItemResult = new ValidationItemResult[0] };
                }
                else
                {
                    // Any other extension is accepted with no checks and typed as an extra
                    // document.
                    validationDocument.Result = new ValidationResult { documentType = MetadataType.ReciboTextoEnriquecido, IsValid = true, ValidationItemResult = new ValidationItemResult[0] };
                }
            }
            catch (Exception e)
            {
                // On any exception the result carries a single code-99 item and IsValid stays
                // false. The type still follows the extension, so a failed .xml is typed
                // ReciboTextoEnriquecido. Code 99 later keeps the entry out of storage.
                validationDocument.Result = new ValidationResult
                {
                    documentType = extension == ".cer" ? MetadataType.Certificado : MetadataType.ReciboTextoEnriquecido,
                    ValidationItemResult = new[] { new ValidationItemResult { codeValidation = "99", descriptionValidation = "No fue posible validar el documento. " + e.Message, validationResult = TypeValidationResult.Error } }
                };
                DSLErrorHandler.WriteError(e, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            // Copied after the remapping above, so DocumentType shows CFD or Reporte where
            // validation gave CFDI 2.x or CFDI.
            validationDocument.DocumentType = validationDocument.Result.documentType;
            return validationDocument;
        }

        /// <summary>
        /// Stores the documents of a load that was not validated: each one that reads, by its type,
        /// with its status, charging-process data and file name, but no validation report.
        /// </summary>
        public void ProcessDocumentsWithoutValidation()
        {
            // Hashes seen during this pass, passed by ref to each document's IsDuplicated, so two
            // identical files in one pass match each other. The dictionary is new on each call, so
            // separate groups of ProcessDocumentsMetadata do not share it.
            Dictionary<string, Guid> documentsHash = new Dictionary<string, Guid>();
            Directory.CreateDirectory(_tempFolder);
            // Deferred query: it is evaluated once by Count and again by the foreach.
            IEnumerable<ValidationDocument> documents = _listDocuments.Where(w => w.Document != null && !w.Result.ValidationItemResult.Any(p => p.codeValidation == "99"));
            _totalToProcess = documents.Count();
            int documentProcessedCount = 0;
            // Chooses the class family built below: DigitalStorage.Documents when the company
            // storage is Lucene, StorageBaseEntities otherwise. Both are called through dynamic.
            bool lucene = StorageTypeList.getActualStorageName(_obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false).Equals("Lucene");
            string guidDSL = _obSession.ControlTagSaci.GuidDSL;

            foreach (ValidationDocument validationDocument in documents)
            {
                // Counted before the try, so a document that fails still advances the progress.
                documentProcessedCount += 1;
                try
                {
                    Guid guid = new Guid(validationDocument.GuidDocument);
                    dynamic document;
                    // A .cer becomes a Certificado with its bytes as the Base64 public key and
                    // ExtraDocument, when present, as the private key. An extra file becomes a
                    // Document whose body is its Base64 text serialized to XML. Every other type,
                    // such as CFD or Reporte, is stored as a comprobante from its XML text.
                    switch (validationDocument.Result.documentType)
                    {
                        case MetadataType.Certificado:
                            Certificado certificado = new Certificado { LlavePublica = Convert.ToBase64String(validationDocument.Document), LlavePrivada = validationDocument.ExtraDocument == null ? null : Convert.ToBase64String(validationDocument.ExtraDocument) };
                            document = lucene ? (dynamic)new global::DigitalStorage.Documents.DocumentCertificate(guidDSL, guid, _obSession.ControlTagSaci.Rfc, certificado) : new StorageBaseEntities.DocumentCertificate(guidDSL, guid, _obSession.ControlTagSaci.Rfc, certificado);
                            break;
                        case MetadataType.ReciboTextoEnriquecido:
                            DSLCommon.Document other = new DSLCommon.Document { Body = Serializer.GetXMLElement(Serializer.SerializeObject(Convert.ToBase64String(validationDocument.Document))), Compressed = false, Size = validationDocument.Document.Length.ToString() };
                            document = lucene ? (dynamic)new global::DigitalStorage.Documents.DocumentOther(guidDSL, guid, other) : new StorageBaseEntities.DocumentOther(guidDSL, guid, other);
                            break;
                        default:
                            string content = ValidationSchema.getXMLStringByBytes(validationDocument.Document);
                            document = lucene ? (dynamic)new global::DigitalStorage.Documents.DocumentComprobante(guidDSL, guid, content) : new StorageBaseEntities.DocumentComprobante(guidDSL, guid, content);
                            break;
                    }

                    // The body has to be set before the hash duplicate check below.
                    document.SetDocumentBody();
                    // Certificates are never checked for duplicates.
                    Guid guidDuplicated = validationDocument.Result.documentType == MetadataType.Certificado ? Guid.Empty : document.IsDuplicated(ref documentsHash);
                    if (guidDuplicated != Guid.Empty)
                    {
                        // A duplicate takes the guid of the document already found and reports it
                        // in its result. It is not written with SetMetadata; only its
                        // charging-process information is set.
                        document.GuidDocument = guidDuplicated;
                        validationDocument.Result.IsDuplicated = true;
                        validationDocument.Result.DuplicatedField = "Hash";
                        validationDocument.Result.DuplicatedGuid = guidDuplicated.ToString();
                        SetChargingProcessInformation(true, document, 0, validationDocument);
                    }
                    else
                    {
                        // Certificates get no status, original file name or charging-process data,
                        // but they are still written.
                        if (validationDocument.Result.documentType != MetadataType.Certificado)
                        {
                            // metadataStatus is the public property, so the caller must set it
                            // before storing.
                            document.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.Estatus, ValueProperty = metadataStatus.ToString() });
                            document.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.NombreArchivoOriginal, ValueProperty = Path.GetFileName(validationDocument.FileName) });
                            SetChargingProcessInformation(false, document, 0, validationDocument);
                        }
                        document.SetMetadata(_tempFolder, false);
                    }
                }
                catch (Exception e)
                {
                    // A storing failure marks the document invalid and replaces all its earlier
                    // items with one code-99 item, whose text prefers the inner exception's
                    // message.
                    validationDocument.Result.IsValid = false;
                    validationDocument.Result.ValidationItemResult = new[] { new ValidationItemResult { codeValidation = "99", descriptionValidation = "Error no controlado en el guardado del documento. No fue posible cargar el documento. " + (e.InnerException != null ? e.InnerException.Message : e.Message), validationResult = TypeValidationResult.Error } };
                    DSLErrorHandler.WriteError(e, System.Reflection.MethodBase.GetCurrentMethod().Name);
                }
                // Progress band 40 to 70 for storing.
                SetPercentageProgress(_totalToProcess, 40, 70, documentProcessedCount, "Procesando");
            }
        }

        /// <summary>
        /// Stores a load of documents that bring their own charging-process data: the documents of
        /// the same data together, as ProcessDocuments (or ProcessDocumentsWithoutValidation when not validated)
        /// stores a load.
        /// </summary>
        public void ProcessDocumentsMetadata()
        {
            // Snapshot of the whole validated load, put back into ListDocuments at the end.
            List<ValidationDocument> all = new List<ValidationDocument>(_listDocuments);
            // Pairs results with uploads by index. A missing MetaData counts as four empty
            // strings, so it groups with uploads sent with all-empty data. Example: data (X, P, R,
            // ""), then (X, P, R, ""), then none forms two groups, of two documents and of one.
            var groups = all.Select((document, i) => new { document, metaData = _uploadDocumentsMetadata[i].MetaData ?? new MetadataChargingProcess { Observaciones = "", Referencia = "", Proceso = "", Responsable = "" } })
                .GroupBy(d => new { d.metaData.Responsable, d.metaData.Proceso, d.metaData.Referencia, d.metaData.Observaciones });
            foreach (var group in groups)
            {
                // The storing methods read only ListDocuments, so each pass narrows it to one
                // group. Their progress totals also restart with each group.
                _listDocuments.Clear();
                _listDocuments.AddRange(group.Select(d => d.document));
                setMetadataChargingProcess(group.First().metaData);
                // Follows the notValidate flag of the last Validate call. A validated load goes to
                // ProcessDocuments with 1 when the status is Emitido, and 0 otherwise.
                if (_notValidate)
                    ProcessDocumentsWithoutValidation();
                else
                    ProcessDocuments(metadataStatus == MetadataEstatus.Emitido ? 1 : 0);
            }
            _listDocuments.Clear();
            _listDocuments.AddRange(all);
        }
    }
}
