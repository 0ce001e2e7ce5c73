/*
 * Stores a batch of already-validated upload documents in digital storage, in two passes over the
 * provider's document list. The first pass handles comprobantes, report-type comprobantes,
 * retention documents and certificates. The second handles enriched receipt files such as PDFs,
 * which can be linked to a matching XML from the first pass. Both passes share a hash map that
 * catches repeated files, and stamped documents also share a UUID map backed by a storage lookup.
 * A storage type read once picks between two parallel families of document classes, and any
 * failure becomes a code 99 item on that document instead of stopping the batch.
 */
namespace CFDStamp.Implement
{
    using CFDStamp.Documents;
    using CFDStamp.Entities;
    using CFDStamp.Implement.Validation;
    using DigitalStorage;
    using DigitalStorage.Documents;
    using DSLCommon;
    using DSLCommon.CFD;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    
    /// <summary>
    /// Cargador de documentos al Sistema de Almacenamiento Digital
    /// </summary>
    public partial class FileUploadProvider
    {
        /// <summary>
        /// Metodo para guardar los documentos en Almacenamiento Digital
        /// </summary>
        /// <param name="isIssued">Tipo de carga de los archivos Emitidos: 1, Recibidos: 0</param>
        public void ProcessDocuments(int isIssued = 0)
        {
            // Filled by the IsDuplicated calls, which receive it by ref and return the Guid of an
            // earlier batch document on a hit. Every document type in both passes uses the same
            // map, so a repeated file is caught across types and passes. Such a hit is recorded
            // with DuplicatedField "Hash".
            Dictionary<string, Guid> documentsHash = new Dictionary<string, Guid>();
            // Maps a stamp UUID to the Guid that owns it: either the first batch document carrying
            // it or a stored document found by a UUID lookup. Only the Reporte and CFDiRetenciones
            // cases use it, so a UUID repeated inside one upload is flagged without a second
            // storage query.
            Dictionary<string, Guid> documentsUUID = new Dictionary<string, Guid>();
            // An isIssued of 1 stores documents with the issued status (metadataStatusEmitido).
            // Any other value uses metadataStatus.
            Directory.CreateDirectory(_tempFolder);
            // Both queries are deferred. They are evaluated once when counted for the total and
            // again when each loop starts. Only documents that passed validation enter either
            // pass. Receipts run second because pairing a PDF reads the IsValid value its XML ends
            // with after the first pass.
            IEnumerable<ValidationDocument> validValidationDocuments = _listDocuments.Where(w => w.Result.IsValid && w.DocumentType != MetadataType.ReciboTextoEnriquecido);
            IEnumerable<ValidationDocument> validEnrichedValidationDocuments = _listDocuments.Where(w => w.Result.IsValid && w.DocumentType == MetadataType.ReciboTextoEnriquecido);

            // Computed before any document is touched, so the total used for progress does not
            // shrink when documents later become invalid as duplicates.
            _totalToProcess = validValidationDocuments.Count() + validEnrichedValidationDocuments.Count();
            // Incremented at the top of each iteration, before the try. A document that throws
            // therefore still advances the progress count.
            int documentProcessedCount = 0;

            // A single instance serves every reference write made outside the Lucene path.
            DigitalStorage digitalStorage = new DigitalStorage();
            // Read once for the whole batch. The value "Lucene" selects the
            // DigitalStorage.Documents classes, with references added to the document objects. Any
            // other value selects the StorageBaseEntities classes, with references written
            // directly through digitalStorage.
            string StorageType = StorageTypeList.getActualStorageName(_obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

            foreach (ValidationDocument validationDocument in validValidationDocuments)
            {
                documentProcessedCount += 1;

                try
                {
                    // The bytes become an XML string once. That string feeds the parse below and
                    // is reused as the raw content by the Reporte and retention cases.
                    string content = ValidationSchema.getXMLStringByBytes(validationDocument.Document);

                    // A null XmlResolver keeps LoadXml from fetching external entities or DTDs.
                    // Malformed XML throws here, and the catch turns it into a code 99 item.
                    XmlDocument documentXML = new XmlDocument { XmlResolver = null };
                    documentXML.LoadXml(content);

                    // The case comes from the validation result, not from
                    // validationDocument.DocumentType. A type with no case here, or an unmatched
                    // value, stores nothing. It still counts toward progress.
                    switch (validationDocument.Result.documentType)
                    {
                        case MetadataType.CFD:
                            // Copies the validated type onto the document. The receipt pass relies
                            // on this, because it pairs PDFs only with documents whose
                            // DocumentType is CFD, Reporte or CFDiRetenciones.
                            validationDocument.DocumentType = validationDocument.Result.documentType;

                            //Corrige los campos enum que no están bien nombrados en el xml para poder deserializarlos
                            documentXML = ValidationSchema.fixCFDEnums(documentXML);
                            // Deserializes the enum-corrected XML rather than the raw content. A
                            // deserialization failure throws into the catch and the document ends
                            // with code 99.
                            Comprobante comprobante = Serializer.DeserializeObject<Comprobante>(documentXML.OuterXml);
                            
                            // Held as dynamic because the two storage families share no static
                            // type here. Every member call on it is bound at run time.
                            dynamic documentCFD;
                            if (StorageType.Equals("Lucene"))
                            {
                                documentCFD = new DocumentCFD(_obSession.ControlTagSaci.GuidDSL, new Guid(validationDocument.GuidDocument), comprobante, _obSession.ControlTagSaci.timeZone);
                            }
                            else
                            {
                                documentCFD = new StorageBaseEntities.DocumentCFD(_obSession.ControlTagSaci.GuidDSL, new Guid(validationDocument.GuidDocument), comprobante, _obSession.ControlTagSaci.timeZone);
                            }

                            #region Carga en Linea
                            //Verificación de duplicidad en el batch de carga
                            documentCFD.SetDocumentBody();
                            // Always follows SetDocumentBody, as in every case. A non-empty Guid
                            // means an earlier batch document matched. The document then takes
                            // that Guid, is marked invalid, and goes through the duplicate path of
                            // SetChargingProcessInformation instead of being stored.
                            dynamic guidDuplicatedCFD = documentCFD.IsDuplicated(ref documentsHash);
                            if (guidDuplicatedCFD != Guid.Empty)
                            {
                                documentCFD.GuidDocument = guidDuplicatedCFD;
                                validationDocument.Result.IsDuplicated = true;
                                validationDocument.Result.IsValid = false;
                                validationDocument.Result.DuplicatedField = "Hash";
                                validationDocument.Result.DuplicatedGuid = guidDuplicatedCFD.ToString();
                                this.SetChargingProcessInformation(true, documentCFD, isIssued, validationDocument);
                            }
                            #endregion

                            // CFD documents are checked only against the batch hashes, with no
                            // UUID or storage lookup. A non-duplicate gets a linked validation
                            // report, status, validation-result and file-name metadata, and then
                            // both are written. The validation result is Error if any item is
                            // Corrupto or Warning, and OK otherwise. For example, items [OK,
                            // Warning] give Error.
                            if (!validationDocument.Result.IsDuplicated)
                            {
                                #region Reporte
                                // Each report starts with a fresh Guid. If IsDuplicated, given the
                                // comprobante's Guid, returns a non-empty Guid, the report takes
                                // that Guid instead.
                                Guid guidDocumentValidationReport = Guid.NewGuid();
                                DocumentValidationResult documentValidationReport = new DocumentValidationResult(_obSession.ControlTagSaci.GuidDSL, guidDocumentValidationReport, validationDocument.Result);
                                dynamic duplicated = documentValidationReport.IsDuplicated(documentCFD.GuidDocument.ToString());
                                if (duplicated != Guid.Empty)
                                    documentValidationReport.GuidDocument = duplicated;
                                // Links the report one-to-one to the comprobante. The comment
                                // joins issue date, issuer RFC, number and serial with single
                                // spaces, so an empty field leaves two adjacent spaces.
                                MetadataDocumentRef metadataDocumentReference = new MetadataDocumentRef
                                {
                                    AggregationType = MetadataDocumentRefAggregationType.OneToOne,
                                    ApplicationType = MetadataDocumentRefApplicationType.Vinculado,
                                    Guid = documentCFD.GuidDocument.ToString(),
                                    Comment = "Acuse Validación Comprobante " + validationDocument.Result.DateIssue + " " + validationDocument.Result.RFCIssuer + " " + validationDocument.Result.Number + " " + validationDocument.Result.Serial
                                };
                                // On the Lucene path the reference rides on the report object and
                                // is written by its SetMetadata call. Otherwise it is written at
                                // once under the report's Guid, which is why the Guid swap above
                                // must come first.
                                if (StorageType.Equals("Lucene"))
                                {
                                    documentValidationReport.AddReference(metadataDocumentReference);
                                }
                                else
                                {
                                    digitalStorage.SetReferenceWOSession(_obSession.ControlTagSaci.GuidDSL, documentValidationReport.GuidDocument.ToString(), metadataDocumentReference, 1);
                                }

                                //Metadata
                                if (isIssued == 1)
                                {
                                    documentCFD.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.Estatus, ValueProperty = metadataStatusEmitido.ToString() });
                                }
                                else
                                {
                                    documentCFD.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.Estatus, ValueProperty = metadataStatus.ToString() });
                                }
                                //Se establece el cálculo del progreso del procesamiento
                                SetChargingProcessInformation(false, documentCFD, isIssued, validationDocument);

                                // Se establece el resultado de la validacion
                                documentCFD.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.ResultadoValidacion, ValueProperty = (validationDocument.Result.ValidationItemResult.Where(p => (p.validationResult == TypeValidationResult.Corrupto || p.validationResult == TypeValidationResult.Warning)).Count() > 0 ? TypeValidationResult.Error : TypeValidationResult.OK).ToString() });
                                // Se establece el nombre del archivo original
                                documentCFD.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.NombreArchivoOriginal, ValueProperty = Path.GetFileName(validationDocument.FileName) });
                                //Seteo el metadata
                                documentCFD.SetMetadata(this._tempFolder, false);
                                //Reporte
                                documentValidationReport.SetMetadata(this._tempFolder);
                                #endregion
                            }
                            break;
                        // Report-type comprobantes add a UUID check on top of the hash check. That
                        // check looks inside the batch first and then in storage.
                        case MetadataType.Reporte:
                            //Corrige los campos enum que no están bien nombrados en el xml para poder deserializarlos
                            documentXML = ValidationSchema.fixCFDEnums(documentXML);
                            // A separate parse of the raw content, which the stamp UUID search
                            // below reads.
                            XmlDocument doc = new XmlDocument { XmlResolver = null };
                            doc.LoadXml(content);
                            
                            dynamic documentReporte;

                            if (StorageType.Equals("Lucene"))
                            {
                                // Built from the raw XML string rather than a deserialized object.
                                // The non-Lucene class also receives the session Guid.
                                documentReporte = new DocumentComprobante(_obSession.ControlTagSaci.GuidDSL, new Guid(validationDocument.GuidDocument), content);
                            }
                            else
                            {
                                documentReporte = new StorageBaseEntities.DocumentComprobante(_obSession.ControlTagSaci.GuidDSL, new Guid(validationDocument.GuidDocument), _obSession.Guid, content);
                            }

                            #region Carga en Linea
                            // Definir el cuerpo del documento
                            documentReporte.SetDocumentBody();
                            //Verificación de duplicidad en el batch de carga
                            Guid guidDuplicatedReporte = documentReporte.IsDuplicated(ref documentsHash);
                            // A hash hit marks the duplicate and skips the UUID step, because the
                            // else branch only runs when the hash check found nothing.
                            if (guidDuplicatedReporte != Guid.Empty)
                            {
                                documentReporte.GuidDocument = guidDuplicatedReporte;
                                validationDocument.Result.IsDuplicated = true;
                                validationDocument.Result.DuplicatedGuid = guidDuplicatedReporte.ToString();
                                validationDocument.Result.DuplicatedField = "Hash";
                                validationDocument.Result.IsValid = false;
                                this.SetChargingProcessInformation(true, documentReporte, isIssued, validationDocument);
                            }
                            else
                            {
                                // reporteUUID stays empty when the document has no
                                // TimbreFiscalDigital under Complemento under a Comprobante root.
                                // The local-name() tests match those elements under any namespace
                                // prefix.
                                String reporteUUID = String.Empty;
                                XmlNode nodeReporte = null;
                                nodeReporte = doc.SelectSingleNode("/*[local-name()='Comprobante']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']");

                                if (nodeReporte != null)
                                {
                                    // A stamp node without a UUID attribute makes this throw. The
                                    // catch then marks the document failed with code 99.
                                    reporteUUID = nodeReporte.Attributes["UUID"].Value;
                                }

                                // A document with an empty UUID adds no entry to the batch map.
                                if (!String.IsNullOrEmpty(reporteUUID))
                                {
                                    // Example: A and B both carry UUID X. A finds no entry, so X
                                    // maps to A. B finds the entry, so its Guid becomes A's and B
                                    // is flagged as a UUID duplicate of A.
                                    if (documentsUUID.ContainsKey(reporteUUID))
                                    {
                                        // Writes the owner's Guid into the variable the hash check
                                        // left empty, so the duplicate branch below fires.
                                        documentsUUID.TryGetValue(reporteUUID, out guidDuplicatedReporte);
                                    }
                                    else
                                    {
                                        // The first document carrying a UUID owns it for the rest
                                        // of the batch, unless storage already holds it or the
                                        // document fails to store.
                                        documentsUUID.Add(reporteUUID, new Guid(validationDocument.GuidDocument));
                                    }
                                }

                                // Storage is queried only when the batch map gave no owner. The
                                // first holder of a UUID costs one lookup, and later copies in the
                                // batch reuse the map.
                                if (guidDuplicatedReporte == Guid.Empty)
                                {
                                    guidDuplicatedReporte = documentReporte.IsDuplicatedByTerm("uuid", reporteUUID);
                                    // If storage already holds the UUID, the entry is repointed
                                    // from this unstored document to the stored one. Later batch
                                    // copies are then reported as duplicates of the stored
                                    // document.
                                    if (guidDuplicatedReporte != Guid.Empty && documentsUUID.ContainsKey(reporteUUID))
                                        documentsUUID[reporteUUID] = guidDuplicatedReporte;
                                }

                                // A UUID hit also records the UUID in DuplicatedValue. Hash hits
                                // leave DuplicatedValue unset.
                                if (guidDuplicatedReporte != Guid.Empty)
                                {
                                    documentReporte.GuidDocument = guidDuplicatedReporte;
                                    validationDocument.Result.IsDuplicated = true;
                                    validationDocument.Result.DuplicatedField = "UUID";
                                    validationDocument.Result.DuplicatedValue = reporteUUID;
                                    validationDocument.Result.DuplicatedGuid = guidDuplicatedReporte.ToString();
                                    validationDocument.Result.IsValid = false;
                                    this.SetChargingProcessInformation(true, documentReporte, isIssued, validationDocument);
                                }
                            }
                            #endregion

                            // The same report, metadata and write steps as the CFD case, applied
                            // to the report-type document.
                            if (!validationDocument.Result.IsDuplicated)
                            {
                                #region Reporte
                                Guid guidDocumentValidationReport = Guid.NewGuid();
                                DocumentValidationResult documentValidationReport = new DocumentValidationResult(_obSession.ControlTagSaci.GuidDSL, guidDocumentValidationReport, validationDocument.Result);
                                // Looks for an existing report by the document's own Guid. When
                                // the document was not a duplicate, this is still the Guid it was
                                // created with.
                                dynamic duplicated = documentValidationReport.IsDuplicated(documentReporte.GuidDocument.ToString());
                                if (duplicated != Guid.Empty)
                                    documentValidationReport.GuidDocument = duplicated;
                                MetadataDocumentRef metadataDocumentReference = new MetadataDocumentRef
                                {
                                    AggregationType = MetadataDocumentRefAggregationType.OneToOne,
                                    ApplicationType = MetadataDocumentRefApplicationType.Vinculado,
                                    Guid = documentReporte.GuidDocument.ToString(),
                                    Comment = "Acuse Validación Comprobante " + validationDocument.Result.DateIssue + " " + validationDocument.Result.RFCIssuer + " " + validationDocument.Result.Number + " " + validationDocument.Result.Serial
                                };
                                // Lucene attaches the reference to the report before its
                                // SetMetadata call. The other path writes it right away under the
                                // possibly swapped report Guid.
                                if (StorageType.Equals("Lucene"))
                                {
                                    documentValidationReport.AddReference(metadataDocumentReference);
                                }
                                else
                                {
                                    digitalStorage.SetReferenceWOSession(_obSession.ControlTagSaci.GuidDSL, documentValidationReport.GuidDocument.ToString(), metadataDocumentReference, 1);
                                }
                                
                                //Metadata
                                if (isIssued == 1)
                                {
                                    documentReporte.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.Estatus, ValueProperty = metadataStatusEmitido.ToString() });
                                }
                                else
                                {
                                    documentReporte.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.Estatus, ValueProperty = metadataStatus.ToString() });
                                }
                                //Se establece el cálculo del progreso del procesamiento
                                SetChargingProcessInformation(false, documentReporte, isIssued, validationDocument);

                                // Se establece el resultado de la validacion
                                documentReporte.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.ResultadoValidacion, ValueProperty = (validationDocument.Result.ValidationItemResult.Where(p => (p.validationResult == TypeValidationResult.Corrupto || p.validationResult == TypeValidationResult.Warning)).Count() > 0 ? TypeValidationResult.Error : TypeValidationResult.OK).ToString() });
                                // Se establece el nombre del archivo original
                                documentReporte.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.NombreArchivoOriginal, ValueProperty = Path.GetFileName(validationDocument.FileName) });
                                //Seteo el metadata
                                documentReporte.SetMetadata(this._tempFolder, false);
                                //Reporte
                                documentValidationReport.SetMetadata(this._tempFolder);
                                #endregion
                            }
                            break;
                        // A certificate is stored only when both Document and ExtraDocument hold
                        // bytes. If either is missing, nothing is written and no error item is
                        // added. Certificates get no duplicate check, no validation report and no
                        // SetChargingProcessInformation call.
                        case MetadataType.Certificado:
                            if (validationDocument.ExtraDocument != null && validationDocument.Document != null)
                            {
                                // Document is stored as the public key and ExtraDocument as the
                                // private key, both as Base64 text. They are filed under the
                                // session's RFC.
                                string publicKey = Convert.ToBase64String(validationDocument.Document);
                                string privateKey = Convert.ToBase64String(validationDocument.ExtraDocument);

                                if (StorageType.Equals("Lucene"))
                                {
                                    new DocumentCertificate(_obSession.ControlTagSaci.GuidDSL, new Guid(validationDocument.GuidDocument), _obSession.ControlTagSaci.Rfc, new Certificado { LlavePrivada = privateKey, LlavePublica = publicKey }).SetMetadata(this._tempFolder, false);
                                }
                                else
                                {
                                    new StorageBaseEntities.DocumentCertificate(_obSession.ControlTagSaci.GuidDSL, new Guid(validationDocument.GuidDocument), _obSession.ControlTagSaci.Rfc, new Certificado { LlavePrivada = privateKey, LlavePublica = publicKey }).SetMetadata(this._tempFolder, false);
                                }
                            }
                            break;
                        // Retention documents follow the report-type flow, but the stamp is
                        // searched under a Retenciones root. There is no fixCFDEnums step, and the
                        // non-Lucene constructor gets no session Guid.
                        case MetadataType.CFDiRetenciones:
                            XmlDocument docRetenc = new XmlDocument { XmlResolver = null };
                            docRetenc.LoadXml(content);

                            dynamic documentRetenc;

                            if (StorageType.Equals("Lucene"))
                            {
                                documentRetenc = new DocumentComprobante(_obSession.ControlTagSaci.GuidDSL, new Guid(validationDocument.GuidDocument), content);
                            }
                            else
                            {
                                documentRetenc = new StorageBaseEntities.DocumentComprobante(_obSession.ControlTagSaci.GuidDSL, new Guid(validationDocument.GuidDocument), content);
                            }

                            #region Carga en Linea
                            // Definir el cuerpo del documento
                            documentRetenc.SetDocumentBody();
                            //Verificación de duplicidad en el batch de carga
                            Guid guidDuplicatedRetenc = documentRetenc.IsDuplicated(ref documentsHash);
                            if (guidDuplicatedRetenc != Guid.Empty)
                            {
                                documentRetenc.GuidDocument = guidDuplicatedRetenc;
                                validationDocument.Result.IsDuplicated = true;
                                validationDocument.Result.DuplicatedGuid = guidDuplicatedRetenc.ToString();
                                validationDocument.Result.DuplicatedField = "Hash";
                                validationDocument.Result.IsValid = false;
                                this.SetChargingProcessInformation(true, documentRetenc, isIssued, validationDocument);
                            }
                            else
                            {
                                // retUUID stays empty when no TimbreFiscalDigital exists under
                                // Retenciones/Complemento. The node is looked up twice with the
                                // same XPath, and only the second result is kept.
                                String retUUID = String.Empty;
                                XmlNode node = null;
                                if (docRetenc.SelectSingleNode("/*[local-name()='Retenciones']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']") != null)
                                {
                                    node = docRetenc.SelectSingleNode("/*[local-name()='Retenciones']/*[local-name()='Complemento']/*[local-name()='TimbreFiscalDigital']");
                                }

                                if (node != null)
                                {
                                    // A stamp node lacking the UUID attribute throws here. The
                                    // catch then records code 99.
                                    retUUID = node.Attributes["UUID"].Value;
                                }

                                if (!String.IsNullOrEmpty(retUUID))
                                {
                                    // Shares documentsUUID with the report-type case, so a
                                    // retention document and a report-type document carrying the
                                    // same UUID are treated as duplicates of each other.
                                    if (documentsUUID.ContainsKey(retUUID))
                                    {
                                        documentsUUID.TryGetValue(retUUID, out guidDuplicatedRetenc);
                                    }
                                    else
                                    {
                                        documentsUUID.Add(retUUID, new Guid(validationDocument.GuidDocument));
                                    }
                                }

                                if (guidDuplicatedRetenc == Guid.Empty)
                                {
                                    // Runs only when the batch map gave no owner. A stored match
                                    // repoints the map entry so later copies point at the stored
                                    // document.
                                    guidDuplicatedRetenc = documentRetenc.IsDuplicatedByTerm("uuid", retUUID);
                                    if (guidDuplicatedRetenc != Guid.Empty && documentsUUID.ContainsKey(retUUID))
                                        documentsUUID[retUUID] = guidDuplicatedRetenc;
                                }

                                // Marks a UUID duplicate with DuplicatedField "UUID" and the UUID
                                // as DuplicatedValue, then takes the duplicate path instead of
                                // storing.
                                if (guidDuplicatedRetenc != Guid.Empty)
                                {
                                    documentRetenc.GuidDocument = guidDuplicatedRetenc;
                                    validationDocument.Result.IsDuplicated = true;
                                    validationDocument.Result.DuplicatedField = "UUID";
                                    validationDocument.Result.DuplicatedValue = retUUID;
                                    validationDocument.Result.DuplicatedGuid = guidDuplicatedRetenc.ToString();
                                    validationDocument.Result.IsValid = false;
                                    this.SetChargingProcessInformation(true, documentRetenc, isIssued, validationDocument);
                                }
                            }
                            #endregion

                            if (!validationDocument.Result.IsDuplicated)
                            {
                                #region Reporte
                                Guid guidDocumentValidationReport = Guid.NewGuid();
                                DocumentValidationResult documentValidationReport = new DocumentValidationResult(_obSession.ControlTagSaci.GuidDSL, guidDocumentValidationReport, validationDocument.Result);
                                // A report already tied to the retention's Guid is reused, so the
                                // report is written under that Guid rather than the fresh one.
                                dynamic duplicated = documentValidationReport.IsDuplicated(documentRetenc.GuidDocument.ToString());
                                if (duplicated != Guid.Empty)
                                    documentValidationReport.GuidDocument = duplicated;
                                // Same one-to-one link as the other cases, but the comment text
                                // names a retention.
                                MetadataDocumentRef metadataDocumentReference = new MetadataDocumentRef
                                {
                                    AggregationType = MetadataDocumentRefAggregationType.OneToOne,
                                    ApplicationType = MetadataDocumentRefApplicationType.Vinculado,
                                    Guid = documentRetenc.GuidDocument.ToString(),
                                    Comment = "Acuse Validación Retención " + validationDocument.Result.DateIssue + " " + validationDocument.Result.RFCIssuer + " " + validationDocument.Result.Number + " " + validationDocument.Result.Serial
                                };

                                // The reference is written before any metadata is set on the
                                // retention. SetMetadata further below is what stores the
                                // Lucene-side reference.
                                if (StorageType.Equals("Lucene"))
                                {
                                    documentValidationReport.AddReference(metadataDocumentReference);
                                }
                                else
                                {
                                    digitalStorage.SetReferenceWOSession(_obSession.ControlTagSaci.GuidDSL, documentValidationReport.GuidDocument.ToString(), metadataDocumentReference, 1);
                                }
                                
                                //Metadata
                                if (isIssued == 1)
                                {
                                    documentRetenc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.Estatus, ValueProperty = metadataStatusEmitido.ToString() });
                                }
                                else
                                {
                                    documentRetenc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.Estatus, ValueProperty = metadataStatus.ToString() });
                                }
                                //Se establece el cálculo del progreso del procesamiento
                                SetChargingProcessInformation(false, documentRetenc, isIssued, validationDocument);

                                // Se establece el resultado de la validacion
                                documentRetenc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.ResultadoValidacion, ValueProperty = (validationDocument.Result.ValidationItemResult.Where(p => (p.validationResult == TypeValidationResult.Corrupto || p.validationResult == TypeValidationResult.Warning)).Count() > 0 ? TypeValidationResult.Error : TypeValidationResult.OK).ToString() });
                                // Se establece el nombre del archivo original
                                documentRetenc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.NombreArchivoOriginal, ValueProperty = Path.GetFileName(validationDocument.FileName) });

                                //Se obtiene la clave de Retencion
                                RetencionesDescripciones retenciones = new RetencionesDescripciones();
                                // Retention documents get the status, validation-result and
                                // file-name metadata, plus a key metadata entry read from the
                                // CveRetenc attribute on the Retenciones root. The validation
                                // result is Error when any item is Corrupto or Warning.
                                String descripcionRetenc = String.Empty;
                                String claveRetenc = null;
                                if (docRetenc.SelectSingleNode("/*[local-name()='Retenciones']/@CveRetenc") != null)
                                {
                                    claveRetenc = docRetenc.SelectSingleNode("/*[local-name()='Retenciones']/@CveRetenc").Value;
                                }
                                // Without a CveRetenc attribute no key metadata is set. With a key
                                // K that has no entry in _descripciones, TryGetValue leaves the
                                // description null, so the stored text is "K " with a trailing
                                // space.
                                if(claveRetenc!=null){
                                    retenciones._descripciones.TryGetValue(claveRetenc, out descripcionRetenc);
                                    AdditionalRetenciones adicional = new AdditionalRetenciones();
                                    adicional.ClaveDescripcion = claveRetenc + " " + descripcionRetenc;
                                    documentRetenc.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.RetencionClave, ValueProperty = adicional });
                                }

                                //Seteo el metadata
                                documentRetenc.SetMetadata(this._tempFolder, false);
                                //Reporte
                                documentValidationReport.SetMetadata(this._tempFolder);
                                #endregion
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Keeps the rest of the existing result, such as any duplicate flags, and
                    // replaces only IsValid and the item list. The list becomes a single code 99
                    // item, using the inner exception's message when there is one.
                    validationDocument.Result.IsValid = false;
                    validationDocument.Result.ValidationItemResult = (new List<ValidationItemResult>() {
                        new ValidationItemResult() { 
                            codeValidation = "99", 
                            descriptionValidation = "Error no controlado en el guardado del documento. Favor de verificar que sea un documento valido. No fue posible cargar el documento. " + (e.InnerException != null ? e.InnerException.Message : e.Message),
                            validationResult = TypeValidationResult.Error
                        }
                    }).ToArray();
                    // Logs the exception under the current method's name, so batch processing goes
                    // on with the next document.
                    DSLErrorHandler.WriteError(e, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    // A UUID this document claimed goes back to the batch, for a later copy to store.
                    foreach (string uuid in documentsUUID.Where(d => d.Value.ToString() == validationDocument.GuidDocument).Select(d => d.Key).ToList())
                        documentsUUID.Remove(uuid);
                }

                //Procesado y Percent
                SetPercentageProgress(_totalToProcess, 40, 70, documentProcessedCount, "Procesando");
            }

            #region Processing Extra Documents
            //Carga de los documentos extra
            foreach (ValidationDocument validationDocument in validEnrichedValidationDocuments)
            {
                // Counted before the try, like the first pass, so progress continues from the
                // first pass's count up to the same total.
                documentProcessedCount += 1;

                try
                {
                    // The pass selects on DocumentType, but this check reads Result.documentType.
                    // A document whose values differ is neither stored nor given an error, though
                    // it still counts toward progress.
                    if (validationDocument.Result.documentType == MetadataType.ReciboTextoEnriquecido)
                    {
                        // The raw bytes are stored as a Base64 string serialized into the XML
                        // body, uncompressed. Size holds the raw byte count, so a 2048-byte PDF
                        // records "2048" even though its Base64 text is longer.
                        string bytesDocument = Convert.ToBase64String(validationDocument.Document);
                        DSLCommon.Document document = new DSLCommon.Document
                        {
                            Body = Serializer.GetXMLElement(Serializer.SerializeObject(bytesDocument)),
                            Compressed = false,
                            Size = validationDocument.Document.Length.ToString()
                        };
                        FileInfo fileInfo = new FileInfo(validationDocument.FileName);
                        // The extension loses its dot and is upper-cased, so "recibo.pdf" tests
                        // "PDF" against DocumentType. An extension that is not a defined name
                        // leaves Type at its default.
                        if (Enum.IsDefined(typeof(DocumentType), fileInfo.Extension.ToUpper().Replace(".", "")))
                            document.Type = (DocumentType)Enum.Parse(typeof(DocumentType), fileInfo.Extension.ToUpper().Replace(".", ""), true);

                        dynamic documentExtra = null;

                        if (StorageType.Equals("Lucene"))
                        {
                            documentExtra = new DocumentOther(_obSession.ControlTagSaci.GuidDSL, new Guid(validationDocument.GuidDocument), document);
                        }
                        else
                        {
                            documentExtra = new StorageBaseEntities.DocumentOther(_obSession.ControlTagSaci.GuidDSL, new Guid(validationDocument.GuidDocument), document);
                        }

                        #region Carga en Linea
                        documentExtra.SetDocumentBody();
                        // Uses the same hash map as the first pass. A duplicate here is marked
                        // invalid, but DuplicatedField and DuplicatedGuid are not set.
                        dynamic guidDuplicatedExtra = documentExtra.IsDuplicated(ref documentsHash);
                        if (guidDuplicatedExtra != Guid.Empty)
                        {
                            documentExtra.GuidDocument = guidDuplicatedExtra;
                            validationDocument.Result.IsDuplicated = true;
                            validationDocument.Result.IsValid = false;
                            this.SetChargingProcessInformation(true, documentExtra, isIssued, validationDocument);
                        }
                        #endregion

                        #region Reporte
                        // A receipt that came out as a duplicate fails this check. It gets no
                        // reference, no metadata and no write.
                        if (validationDocument.Result.IsValid)
                        {
                            // Pairs a PDF with an XML of the same name. For example, "Factura.PDF"
                            // lower-cases to "factura.pdf", becomes "factura.xml", and is compared
                            // with each XML's lower-cased FileName. Every ".pdf" occurrence in the
                            // name is replaced, not only the extension.
                            string refDocumentName = validationDocument.FileName.ToLower().Replace(".pdf", ".xml");
                            IEnumerable<ValidationDocument> refDocument = _listDocuments.Where(w => w.FileName.ToLower() == refDocumentName && (w.DocumentType == MetadataType.CFD || w.DocumentType == MetadataType.Reporte || w.DocumentType == MetadataType.CFDiRetenciones));
                            // Only a .pdf file with a matching XML is linked. Any other receipt
                            // skips linking and is stored with just its file-name metadata.
                            if (refDocument.Count() > 0 && fileInfo.Extension.ToLower() == ".pdf")
                            {
                                // The first pass sets IsValid false on duplicates and failures. So
                                // a PDF whose XML was a hash or UUID duplicate, or threw while
                                // saving, falls to the rejection branch. When several XMLs share
                                // the name, only the first is considered.
                                if (refDocument.First().Result.IsValid)
                                {
                                    // The link comment takes the issue date, RFC, number and
                                    // serial from the paired XML's result, not from the PDF's.
                                    string commentvalidation = "PDF Comprobante " + refDocument.First().Result.DateIssue + " " + refDocument.First().Result.RFCIssuer + " " + refDocument.First().Result.Number + " " + refDocument.First().Result.Serial;
                                    MetadataDocumentRef metadataDocumentReference = new MetadataDocumentRef
                                    {
                                        AggregationType = MetadataDocumentRefAggregationType.OneToOne,
                                        ApplicationType = MetadataDocumentRefApplicationType.Vinculado,
                                        Guid = refDocument.First().GuidDocument.ToString(),
                                        Comment = commentvalidation
                                    };
                                    // Lucene attaches the reference to the receipt before its
                                    // SetMetadata call below. The other path writes it at once
                                    // under the receipt's Guid.
                                    if (StorageType.Equals("Lucene"))
                                    {
                                        documentExtra.AddReference(metadataDocumentReference);
                                    }
                                    else
                                    {
                                        digitalStorage.SetReferenceWOSession(_obSession.ControlTagSaci.GuidDSL, documentExtra.GuidDocument.ToString(), metadataDocumentReference, 1);
                                    }
                                }
                                else
                                {
                                    // Replaces the whole result with one code 99 rejection. The
                                    // continue then skips the metadata, the write and the rest of
                                    // this iteration.
                                    validationDocument.Result = new ValidationResult();
                                    validationDocument.Result.ValidationItemResult = (new List<ValidationItemResult>() {
                                        new ValidationItemResult() { 
                                            codeValidation = "99", 
                                            descriptionValidation = "No es posible cargar el documento. El comprobante referenciado no es Valido.",
                                            validationResult = TypeValidationResult.Error
                                        }
                                    }).ToArray();
                                    validationDocument.Result.IsValid = false;
                                    validationDocument.Result.IsDuplicated = false;
                                    continue;
                                }
                            }
                            //Metadata
                            documentExtra.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.NombreArchivoOriginal, ValueProperty = Path.GetFileName(validationDocument.FileName) });
                            // Called after the file-name metadata is set. Unlike the first pass,
                            // SetMetadata here receives only the folder.
                            this.SetChargingProcessInformation(false, documentExtra, isIssued, validationDocument);
                            //Seteo el metadata
                            documentExtra.SetMetadata(this._tempFolder);
                        }
                        #endregion
                    }
                }
                catch (Exception e)
                {
                    // The whole result is replaced, unlike the first pass's catch. Any flags set
                    // earlier in this iteration, such as IsDuplicated, are discarded along with
                    // the original items.
                    validationDocument.Result = new ValidationResult();
                    validationDocument.Result.IsValid = false;
                    validationDocument.Result.ValidationItemResult = (new List<ValidationItemResult>() {
                        new ValidationItemResult() { 
                            codeValidation = "99", 
                            descriptionValidation = "Error no controlado en el guardado del documento. Favor de verificar que sea un documento valido. No fue posible cargar el documento. " + (e.InnerException != null ? e.InnerException.Message : e.Message),
                            validationResult = TypeValidationResult.Error
                        }
                    }).ToArray();
                    // Logged as in the first pass, and the loop continues with the next receipt.
                    DSLErrorHandler.WriteError(e, System.Reflection.MethodBase.GetCurrentMethod().Name);
                }

                // Receives the running count, which includes the first pass, so a batch with no
                // failures reaches the total on its last document.
                SetPercentageProgress(_totalToProcess, 40, 70, documentProcessedCount, "Procesando");
            }
            #endregion
        }
    }
}
