/*
 * Fills charging-process metadata (reference, notes, responsible user, process) on uploaded
 * documents from the batch values in _metaDataChargingProcess, which setMetadataChargingProcess
 * must set first. SetChargingProcessInformation skips emitted documents and otherwise branches on
 * whether the document is a duplicate and whether the configured storage is Lucene. Duplicates,
 * and new documents on Lucene, only get fields whose current value is empty; new documents on
 * other storage get all four values set directly. Each path records the names of the updated
 * fields in the ValidationDocument's MetaDataModifiedStrings, while SaveDocuments indexes the temp
 * folder and SetPercentageProgress reports queue progress within a percentage band.
 */
using System;
using DigitalStorage;
using DigitalStorage.Documents;
using SaciReferences;
using System.Collections.Generic;
using CFDStamp.Implement.Validation;
using CFDStamp.Utilities;
using SaciEntities.Sessions.Etc;
using DSLCommon;
using StorageBaseEntities;
using System.Web;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace CFDStamp.Implement
{
    public partial class FileUploadProvider
    {
        /// <summary>
        /// Writes one metadata field through the session-free storage calls, but only when the new
        /// value has text and the stored value is null, empty or whitespace, so an existing value
        /// is never overwritten and a blank batch value is never written.
        /// </summary>
        private void updateMetadataChargingProcessSQL(DigitalStorage.DigitalStorage dslService, 
            string guidDSL, string guidDocument,
            string value, DSLCommon.MetadataAppType metadataAppType)
        {
            if (!string.IsNullOrWhiteSpace(value)
                && string.IsNullOrWhiteSpace(dslService.GetMetadataAppWOSession(guidDSL, guidDocument, metadataAppType)))
            {
                dslService.SetMetadataAppWOSession(guidDSL, guidDocument, metadataAppType, value);
            }
        }

        /// <summary>
        /// doc is dynamic: the non-Lucene duplicate path casts it to
        /// StorageBaseEntities.MetadataDocument, while the Lucene non-duplicate path passes it to
        /// SetValuesProcessInformation, so the caller must supply the type that matches the storage
        /// and duplicate case.
        /// </summary>
        public void SetChargingProcessInformation(bool isDuplicated, dynamic doc, int isEmitted, ValidationDocument validationDoc)
        {
            DigitalStorage.DigitalStorage dslService = new DigitalStorage.DigitalStorage();

            // The storage name decides the branches below; the comparison with "Lucene" is
            // case-sensitive, and any other name takes the generic path.
            string storageType = StorageTypeList.getActualStorageName(_obSession.ControlTagSaci.GuidDSL,
                    STR_COMPANY, false);

            // An isEmitted of exactly 1 makes the whole method a no-op; any other number proceeds.
            if (isEmitted != 1)
            {
                if (isDuplicated)
                {
                    if (storageType.Equals("Lucene"))
                    {
                        // For a duplicate on Lucene, the stored document is reloaded by its GUID,
                        // so the fill-only check compares against persisted metadata rather than
                        // the incoming doc.
                        dynamic storedDocument = new DocumentMetaData(doc.GuidDocument, _obSession.ControlTagSaci.GuidDSL);

                        storedDocument.GetMetadata();

                        SetValuesProcessInformation(storedDocument, validationDoc);

                        // Saves only when some field name was reported; MetaDataModifiedStrings is
                        // not cleared in this method, so a value already left on validationDoc
                        // would also trigger the save.
                        if (validationDoc.MetaDataModifiedStrings != null && validationDoc.MetaDataModifiedStrings != "")
                        {
                            storedDocument.SetMetadata();
                        }
                    }
                    else
                    {
                        string guidDSL = _obSession.ControlTagSaci.GuidDSL;

                        // Each of the four fields is written only if the stored copy is blank,
                        // following the rule in updateMetadataChargingProcessSQL.
                        updateMetadataChargingProcessSQL(dslService,
                                                    guidDSL,
                                                    ((StorageBaseEntities.MetadataDocument)doc).GuidDocument.ToString(),
                                                    _metaDataChargingProcess.Responsable,
                                                    DSLCommon.MetadataAppType.USR_RESPONSIBLE);

                        updateMetadataChargingProcessSQL(dslService,
                                                    guidDSL,
                                                    ((StorageBaseEntities.MetadataDocument)doc).GuidDocument.ToString(),
                                                    _metaDataChargingProcess.Proceso,
                                                    DSLCommon.MetadataAppType.PROCESS);

                        updateMetadataChargingProcessSQL(dslService,
                                                    guidDSL,
                                                    ((StorageBaseEntities.MetadataDocument)doc).GuidDocument.ToString(),
                                                    _metaDataChargingProcess.Referencia,
                                                    DSLCommon.MetadataAppType.REFERENCE);

                        updateMetadataChargingProcessSQL(dslService,
                                                    guidDSL,
                                                    ((StorageBaseEntities.MetadataDocument)doc).GuidDocument.ToString(),
                                                    _metaDataChargingProcess.Observaciones,
                                                    DSLCommon.MetadataAppType.NOTES);
                        // This summary lists every non-empty batch field, whether or not the
                        // fill-only writes above actually changed it.
                        SetValuesProcessInformationGenericStorage(validationDoc);
                    }
                }

                else
                {
                    if (storageType.Equals("Lucene"))
                    {

                        // New documents on Lucene reuse the fill-only logic on the incoming doc;
                        // no SetMetadata call is made on this path.
                        SetValuesProcessInformation(doc , validationDoc);
                    }
                    else
                    {
                        // For new documents on generic storage, all four values are set without
                        // checks, including null or empty ones.
                        doc.SetMetadataApp(new MetadataAppParam()
                        {
                            AppType = DSLCommon.MetadataAppType.USR_RESPONSIBLE,
                            ValueProperty = _metaDataChargingProcess.Responsable
                        });

                        doc.SetMetadataApp(new MetadataAppParam()
                        {
                            AppType = DSLCommon.MetadataAppType.PROCESS,
                            ValueProperty = _metaDataChargingProcess.Proceso
                        });

                        doc.SetMetadataApp(new MetadataAppParam()
                        {
                            AppType = DSLCommon.MetadataAppType.REFERENCE,
                            ValueProperty = _metaDataChargingProcess.Referencia,
                        });

                        doc.SetMetadataApp(new MetadataAppParam()
                        {
                            AppType = DSLCommon.MetadataAppType.NOTES,
                            ValueProperty = _metaDataChargingProcess.Observaciones
                        });

                        SetValuesProcessInformationGenericStorage(validationDoc);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the summary from the batch values alone: each non-empty field adds its label in
        /// the fixed order Referencia, Observaciones, Responsable, Proceso. With only Referencia
        /// and Proceso set, the result is "Se actualizaron los datos de: Referencia, Proceso". When
        /// no field is set, MetaDataModifiedStrings keeps whatever it held before.
        /// </summary>
        public void SetValuesProcessInformationGenericStorage(ValidationDocument validationDoc)
        {
            List<string> modifiedValues = new List<string>();
            // A null or empty field is not reported as updated.
            if (_metaDataChargingProcess != null && !string.IsNullOrEmpty(_metaDataChargingProcess.Referencia))
            {
                modifiedValues.Add("Referencia");
            }
            if (_metaDataChargingProcess != null && !string.IsNullOrEmpty(_metaDataChargingProcess.Observaciones))
            {
                modifiedValues.Add("Observaciones");
            }
            if (_metaDataChargingProcess != null && !string.IsNullOrEmpty(_metaDataChargingProcess.Responsable))
            {
                modifiedValues.Add("Responsable");
            }
            if (_metaDataChargingProcess != null && !string.IsNullOrEmpty(_metaDataChargingProcess.Proceso))
            {
                modifiedValues.Add("Proceso");
            }
            if (modifiedValues.Count > 0)
            {
                validationDoc.MetaDataModifiedStrings = "Se actualizaron los datos de: ";
                validationDoc.MetaDataModifiedStrings += String.Join(", ", modifiedValues);
            }

        }
        /// <summary>
        /// Fill-only update of a document: for each of the four fields, the batch value is written
        /// only when the document's current value is missing, null or empty and the batch value is
        /// non-empty, and the field's label is then recorded. A field that already holds text, even
        /// whitespace, is left alone and not reported. The summary format and the rule of leaving
        /// it unchanged when nothing is written match SetValuesProcessInformationGenericStorage.
        /// </summary>
        public void SetValuesProcessInformation(DigitalStorage.MetadataDocument doc, ValidationDocument validationDoc)
        {
            // All four current values are read before any write, so the writes below cannot affect
            // the emptiness checks.
            DSLCommon.ReferenceApp appReference = doc.GetMetadataApp<DSLCommon.ReferenceApp>(DSLCommon.MetadataAppType.REFERENCE);
            DSLCommon.NotesApp appNotes = doc.GetMetadataApp<DSLCommon.NotesApp>(DSLCommon.MetadataAppType.NOTES);
            DSLCommon.UserResponsibleApp appUserResponsible = doc.GetMetadataApp<DSLCommon.UserResponsibleApp>(DSLCommon.MetadataAppType.USR_RESPONSIBLE);

            DSLCommon.ProcessApp appProcess = doc.GetMetadataApp<DSLCommon.ProcessApp>(DSLCommon.MetadataAppType.PROCESS);

            List<string> modifiedValues = new List<string>();

            if (appReference == null || appReference.Value == null || appReference.Value == "")
            {
                // A null or empty batch field is neither written nor reported.
                if (_metaDataChargingProcess != null && !string.IsNullOrEmpty(_metaDataChargingProcess.Referencia))
                {
                    ModifyMetadataProcessInformation(_metaDataChargingProcess.Referencia, DSLCommon.MetadataAppType.REFERENCE, doc);
                    modifiedValues.Add("Referencia");
                }
            }
            if (appNotes == null || appNotes.Value == null || appNotes.Value == "")
            {
                if (_metaDataChargingProcess != null && !string.IsNullOrEmpty(_metaDataChargingProcess.Observaciones))
                {
                    ModifyMetadataProcessInformation(_metaDataChargingProcess.Observaciones, DSLCommon.MetadataAppType.NOTES, doc);
                    modifiedValues.Add("Observaciones");
                }
            }
            if (appUserResponsible == null || appUserResponsible.Value == null || appUserResponsible.Value == "")
            {
                if (_metaDataChargingProcess != null && !string.IsNullOrEmpty(_metaDataChargingProcess.Responsable))
                {
                    ModifyMetadataProcessInformation(_metaDataChargingProcess.Responsable, DSLCommon.MetadataAppType.USR_RESPONSIBLE, doc);
                    modifiedValues.Add("Responsable");
                }
            }

            if (appProcess == null || appProcess.Value == null || appProcess.Value == "")
            {
                if (_metaDataChargingProcess != null && !string.IsNullOrEmpty(_metaDataChargingProcess.Proceso))
                {
                    ModifyMetadataProcessInformation(_metaDataChargingProcess.Proceso, DSLCommon.MetadataAppType.PROCESS, doc);
                    modifiedValues.Add("Proceso");
                }
            }
            if (modifiedValues.Count > 0)
            {
                validationDoc.MetaDataModifiedStrings = "Se actualizaron los datos de: ";
                validationDoc.MetaDataModifiedStrings += String.Join(", ", modifiedValues);
            }
        }

        /// <summary>
        /// Sets one metadata app value on doc with no emptiness check, so callers must do the
        /// filtering.
        /// </summary>
        public void ModifyMetadataProcessInformation(string value,
           MetadataAppType type, DigitalStorage.MetadataDocument doc)
        {
            doc.SetMetadataApp(new MetadataAppParam()
            {
                AppType = type,
                ValueProperty = value
            });
        }

        /// <summary>
        /// Stores the batch values used by every method here; the generic-storage branches of
        /// SetChargingProcessInformation read its properties without a null check, so this must be
        /// called first with a non-null object.
        /// </summary>
        public void setMetadataChargingProcess(MetadataChargingProcess metaData)
        {
            _metaDataChargingProcess = metaData;
        }

        /// <summary>
        /// Asks the storage service to index the files under _tempFolder into the index named by
        /// the session's GuidDSL.
        /// </summary>
        public void SaveDocuments()
        {
            IDigitalStorage dslService = new DigitalStorage.DigitalStorage();

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("indexName", _obSession.ControlTagSaci.GuidDSL);
            parameters.Add("directoryPath", _tempFolder);

            dslService.IndexDirectory_worker(parameters);
        }

        /// <summary>
        /// Maps accumulated work onto the percentage band from..to and posts it as the queue's
        /// Working status; nothing is reported when to is not greater than from.
        /// </summary>
        private void SetPercentageProgress(int total, int from, int to, int accumulated, string title)
        {
            try
            {
                int difference = to - from;
                if (difference > 0)
                {
                    decimal progress = 0;
                    // Scale maps the accumulated count onto the from..to band; e.g. from 20, to
                    // 60, total 10, accumulated 5 gives 20 + 4 * 5 = 40. A total of zero throws
                    // DivideByZeroException, which the catch below logs instead of propagating.
                    decimal value = (decimal)difference / (decimal)total;
                    progress = (decimal)from + value * (decimal)accumulated;
                    // Midpoints round away from zero: from 0, to 5, total 2 and accumulated 1 give
                    // 2.5, which is reported as 3.
                    progress = Math.Round(progress, MidpointRounding.AwayFromZero);
                    // Clamps overshoot when accumulated exceeds total: from 20, to 60, total 10
                    // and accumulated 12 give 68, which is reported as 60.
                    if (progress > to)
                    {
                        progress = to;
                    }
                    ProgressProvider.UpdateStatus(_guidQueue, StatusQueue.Working, title, (int)progress);
                }
            }
            catch (Exception error)
            {
                // Errors are logged with this method's name and swallowed, so a progress-reporting
                // failure does not propagate to the caller.
                DSLErrorHandler.WriteError(error, MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}
