/*
 * Runs a stamping service for fiscal accounting reports, digital documents and CFDI documents, and
 * also handles cancellations, status queries and queue maintenance. The stamping entry points
 * typically follow one path. SessionLoad authorizes the caller and yields the company GuidDSL.
 * ProviderLock checks the company and a ProviderSemaphore slot is taken per document. The
 * company's storage name is compared with "Lucene" to pick a back end, and duplicates are
 * redirected to an existing guid. The document's MetadataEstatus is then moved forward through
 * CallAsyncServices, and status is re-read from storage after each step. StampDocument issues a
 * CFDI and hands stamping to a queue through CallQueueStampDocument, where the
 * StampDocument_worker methods read the parameters back and stamp documents that are still Issued.
 * Several methods simply forward to a new StampService.
 */
using CFDStamp.Documents;
using CFDStamp.Implement;
using CFDStamp.Implement.Validation;
using CFDStamp.DoctoDigital;
using CFDStamp.Utilities;
using DigitalStorage;
using DigitalStorage.Context;
using DigitalStorage.Documents;
using DSLCommon;
using DSLCommon.CFDI;
using DSLCommon.ErrorHandling;
using DSLCommon.semaphore;
using DSLCommon.Utilities;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using SaciEntities.Indexer;
using SaciEntities.Security;
using SaciEntities.Sessions;
using SaciEntities.Sessions.Etc;
using SaciReferences.DigitalStorageServices;
using SaciReferences.SecurityService;
using SaciReferences.SessionsServices;
using SaciTokenUtils;
using StorageBaseEntities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using SessionType = SaciEntities.Sessions.Type;
using DocumentStatus = DigitalStorage.Context.DocumentStatus;

namespace CFDStamp
{
    public class StampServiceDocStyle : IStampServiceDocStyle
    {
        /// <summary>
        /// Session-service client created once per instance and used only by SessionLoad to fetch
        /// the stored ObSession; every other method builds its own SessionServicesClient for its
        /// session lookups.
        /// </summary>
        private ISessionServices _sessionService;
        /// <summary>
        /// Second argument of each StorageTypeList.getActualStorageName call in this class; the
        /// name returned is compared with "Lucene" to choose between the Lucene document classes
        /// and the DigitalStorage back end.
        /// </summary>
        private const string STR_COMPANY = "company";
        /// <summary>
        /// Parameter type under which DocumentParameters carry the session id, and under which
        /// StampDocument adds "apptype" and "indexname" for CallQueueStampDocument and the queued
        /// worker to read back.
        /// </summary>
        private const string STR_SESSION = "session";

        public StampServiceDocStyle()
        {
            // Only SessionLoad uses this client, so all SessionLoad calls made through one
            // instance share it.
            _sessionService = new SessionServicesClient();
        }
        /// <summary>
        /// Returns the value stored under key, or null when the key is absent, so a queue message
        /// without the expected entry yields null here instead of a KeyNotFoundException.
        /// </summary>
        private Object getValueIfExistDictionary(Dictionary<string, object> parameters, string key)
        {
            if (parameters.ContainsKey(key))
            {
                return parameters[key];
            }

            return null;
        }

        /// <summary>
        /// Realiza el timbrado de documentos de tipo Auxiliar de Folios
        /// </summary>
        /// <param name="guidSession">Guid de sesión de cliente SACI</param>
        /// <param name="guidCertificate">Guid del documento que contiene los datos del certificado</param>
        /// <param name="password">Password que contiene el certificado</param>
        /// <param name="comprobanteSACI">Datos del recibo de tipo Auxiliar de Folios </param>
        /// <param name="isDemo">Define si el timbrado es en modo demostración</param>
        /// <param name="finalStatus">Estado final con el que finalizara la emisión del documento</param>
        /// <returns>Regresa el Guid del documento emitido</returns>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string StampingAuxiliarFolios_1_3(string guidSession, string guidCertificate, string password, string guidDocument, RepAuxFolSACI_1_3 comprobanteSACI, bool isDemo, AdditionalAccounting additionalAccounting, MetadataEstatus finalStatus)
        {
            // Starts as the empty Guid and becomes a fresh guid, the caller's guid or the guid of
            // an earlier identical document; its string form is what the method returns.
            Guid documentGuid = new Guid();
            Guid documentGuidByDuplicated = new Guid();
            string strGuidDocument = string.Empty;
            bool isDocumentNew = false;
            // Root element and target namespace are handed to TransformXmlDoc, which turns the
            // SACI receipt into the schema document that is hashed, stored and issued below.
            string rootElement = "www.sat.gob.mx/esquemas/ContabilidadE/1_1/AuxiliarFolios";
            string targetNamespace = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarFolios";
            // Declared outside the try so the status branches and the semaphore release in the
            // inner finally all see the same storage name.
            string typeStorage = string.Empty;
            try
            {
                // Must run first: it authorizes against this method's Feature attribute and
                // supplies ControlTagSaci.GuidDSL, which keys every lock, index and status record
                // that follows.
                ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                // Company-wide check for the Document process, made before any storage write; if
                // it throws, the outer catch logs and rewraps the exception.
                ProviderLock.canProcessExclusive(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document);
                typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

                var comprobanteExtBase = FiscalDocumentSerializer.TransformXmlDoc<RepAuxFolSACI_1_3>(comprobanteSACI, rootElement, targetNamespace);

                // The certificate guid is only consumed by the Issue call further down.
                Guid certGuid = GuidHandler.GetGuidOrNewGuid(guidCertificate);
                // Verifica si es actualización
                if (string.IsNullOrEmpty(guidDocument))
                {
                    documentGuid = Guid.NewGuid();
                    isDocumentNew = true;
                }
                else
                {
                    documentGuid = new Guid(guidDocument);
                }
                MetadataEstatus documentStatus;
                // Lucene path: the document body is written under documentGuid first, then
                // IsDuplicated returns the guid of a matching earlier document or Guid.Empty when
                // there is none.
                if (typeStorage.Equals("Lucene"))
                {
                    var doc = new DocumentAuxiliarFolios_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, comprobanteExtBase, obSession.ControlTagSaci.timeZone);

                    doc.SetDocumentBody();

                    documentGuidByDuplicated = doc.IsDuplicated();
                    // A duplicate with a different guid redirects every later step and the return
                    // value to the existing document; a match on the same guid changes nothing.
                    // Only a new, non-duplicate document gets an initial Provisional status
                    // record.
                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(documentGuid))
                        {
                            documentGuid = documentGuidByDuplicated;
                        }
                    }
                    else
                    {
                        if (isDocumentNew)
                        {
                            new DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Provisional);
                        }
                    }
                }
                else
                {
                    // Non-Lucene path: duplicates are found by searching the company index for the
                    // hash of the serialized transformed receipt, so two submissions that
                    // serialize identically resolve to the same document.
                    IDigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
                    var documentHash = Util.GetHashCodeFromString(Serializer.SerializeObject(comprobanteExtBase));
                    var searchResult = digitalStorage.SearchDocument(obSession.ControlTagSaci.GuidDSL, "\"hash:" + documentHash + "\"");
                    // Each row is a JSON list of IndexTerm. The inner break stops at a row's first
                    // GuidDocument term, but the outer loop goes on, so if row one holds guid A
                    // and row two guid B, the document is redirected to B.
                    foreach (string row in searchResult.rows)
                    {
                        List<StorageBaseEntities.IndexTerm> datos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(row);
                        if (datos != null)
                        {
                            foreach (StorageBaseEntities.IndexTerm indexTerm in datos)
                            {
                                if (indexTerm.Name == "GuidDocument")
                                {
                                    // new Guid throws FormatException if the stored GuidDocument
                                    // value is not a guid; the outer catch then rewraps it.
                                    documentGuidByDuplicated = new Guid(indexTerm.Value);
                                    break;
                                }
                            }
                        }
                    }

                    // No status record is written here for a new document, unlike the Lucene path;
                    // this back end enters the status steps with the default Provisional value.
                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(documentGuid))
                        {
                            documentGuid = documentGuidByDuplicated;
                        }
                    }
                }

                // Captured after any duplicate redirect, so the returned string names the document
                // actually processed.
                strGuidDocument = documentGuid.ToString();

                // Takes the per-document semaphore slot. The call sits outside the inner try, so
                // when it throws, the finally that releases the slot is not entered.
                ProviderSemaphore.canProcessProviderException(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage);

                try
                {
                    // Default when storage holds no usable status; in this method the non-Lucene
                    // back end keeps this value until after the pre-issue step.
                    documentStatus = MetadataEstatus.Provisional;

                    if (typeStorage.Equals("Lucene"))
                    {
                        DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                        // Enum.IsDefined guards the cast: an integer status outside
                        // MetadataEstatus leaves the previous value instead of producing an
                        // undefined enum value.
                        if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                        {
                            documentStatus = (MetadataEstatus)statusDocument.Status;
                        }
                    }

                    // For a caller-supplied guid still reported as Provisional, the application
                    // metadata is consulted; MetadataApp is round-tripped through the serializer
                    // so it can be read back as a MetadataEstatus.
                    if (!isDocumentNew)
                    {
                        if (documentStatus == MetadataEstatus.Provisional)
                        {
                            if (typeStorage.Equals("Lucene"))
                            {
                                var metadataDocument = new DigitalStorage.Documents.DocumentAuxiliarFolios_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, obSession.ControlTagSaci.timeZone).GetMetadata();

                                if (metadataDocument != null)
                                {
                                    documentStatus = Serializer.DeserializeObject<MetadataEstatus>(Serializer.SerializeObject(metadataDocument.MetadataApp));
                                }
                            }
                        }
                    }

                    // Web is the fallback when the session lookup fails; of the failures in this
                    // block, only the token validation is allowed to escape.
                    SessionType sessionType = SessionType.Web;
                    try
                    {
                        Session sessionGuidInstance = new Session() { guid = guidSession };
                        ISessionServices sessionService = new SessionServicesClient();
                        sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                        sessionType = sessionGuidInstance.aplication.type;
                        //token
                        SaciTokenManagment.Instance.ValidarToken(sessionType, sessionService.GetValue(sessionGuidInstance, "SEC_LIC_TOKEN"));
                    }
                    catch (Exception ex)
                    {
                        // Only exceptions whose message contains "Token" (case-sensitive) escape:
                        // a message like "Token invalid" is rethrown, while a session-service
                        // timeout is swallowed and sessionType stays Web.
                        if (ex.Message.Contains("Token"))
                            { throw ex; }
                    }

                    // Pre-issue runs only from Provisional, and the status is re-read right after
                    // so the Initialized check below sees what the pre-issue step stored.
                    if (documentStatus == MetadataEstatus.Provisional)
                    {
                        CallAsyncServices call = new CallAsyncServices(sessionType);
                        call.PreIssueAuxiliarFolios_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, comprobanteExtBase, obSession.ControlTagSaci, additionalAccounting);

                        if (typeStorage.Equals("Lucene"))
                        {
                            DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                            if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                            {
                                documentStatus = (MetadataEstatus)statusDocument.Status;
                            }
                        }
                        else
                        {
                            documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString());
                        }
                    }

                    // Issuing needs both an Initialized status and a requested final status of
                    // Issued or Stamped; any other finalStatus leaves the document where the
                    // pre-issue step put it.
                    if (documentStatus == MetadataEstatus.Initialized)
                    {
                        if (finalStatus == MetadataEstatus.Issued || finalStatus == MetadataEstatus.Stamped)
                        {
                            CallAsyncServices call = new CallAsyncServices(sessionType);
                            call.IssueAuxiliarFolios_1_3(obSession.ControlTagSaci.GuidDSL, certGuid, documentGuid, comprobanteExtBase,
                                obSession.ControlTagSaci, password, isDemo, additionalAccounting);

                            if (typeStorage.Equals("Lucene"))
                            {
                                DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                                if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                                {
                                    documentStatus = (MetadataEstatus)statusDocument.Status;
                                }
                            }
                            else
                            {
                                documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString());
                            }
                        }
                    }

                }
                finally
                {
                    // Releases the semaphore slot with a null value whether the steps succeeded or
                    // threw; the outcome checks below run after the release.
                    ProviderSemaphore.setValueProcess(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage, null);
                }

                // Outcome: Stamped returns the guid at once, Error throws code 12035, and every
                // other status, Issued with a Stamped request included, falls through to the same
                // guid return. Example: finalStatus Issued and documentStatus Issued return the
                // guid.
                if (!(documentStatus == MetadataEstatus.Issued && finalStatus == MetadataEstatus.Stamped))
                {
                    if (documentStatus == MetadataEstatus.Stamped)
                    {
                        return strGuidDocument;
                    }
                    if (documentStatus == MetadataEstatus.Error)
                    {
                        throw new ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12035").SaciMessage, "12035");
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the 12035 error raised above, goes through HandleError
                // and is rethrown as ExceptionDSL with the original message; the code survives
                // only when the caught exception was already an ExceptionDSL, otherwise it is
                // null.
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }

            return strGuidDocument;
        }

        /// <summary>
        /// Realiza el timbrado de documentos de tipo Auxiliar de Cuentas
        /// </summary>
        /// <param name="guidSession">Guid de sesión de cliente SACI</param>
        /// <param name="guidCertificate">Guid del documento que contiene los datos del certificado</param>
        /// <param name="password">Password que contiene el certificado</param>
        /// <param name="comprobanteSACI">Datos del recibo de tipo Auxiliar de Cuentas </param>
        /// <param name="isDemo">Define si el timbrado es en modo demostración</param>
        /// <param name="finalStatus">Estado final con el que finalizara la emisión del documento</param>
        /// <returns>Regresa el Guid del documento emitido</returns>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string StampingAuxiliarCtas_1_3(string guidSession, string guidCertificate, string password, string guidDocument, AuxiliarCtasSACI_1_3 comprobanteSACI, bool isDemo, AdditionalAccounting additionalAccounting, MetadataEstatus finalStatus)
        {
            // Same flow as StampingAuxiliarFolios_1_3 for the AuxiliarCtas schema; the differences
            // are marked where they occur.
            Guid documentGuid = new Guid();
            Guid documentGuidByDuplicated = new Guid();
            string strGuidDocument = string.Empty;
            bool isDocumentNew = false;
            // This root element and namespace pair makes TransformXmlDoc produce the AuxiliarCtas
            // document.
            string rootElement = "www.sat.gob.mx/esquemas/ContabilidadE/1_1/AuxiliarCtas";
            string targetNamespace = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarCtas";
            string typeStorage = string.Empty;
            try
            {
                // Authorization and the company check come before the transform, so a caller
                // without the feature fails before the receipt is serialized.
                ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                ProviderLock.canProcessExclusive(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document);
                typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

                var comprobanteExtBase = FiscalDocumentSerializer.TransformXmlDoc<AuxiliarCtasSACI_1_3>(comprobanteSACI, rootElement, targetNamespace);

                Guid certGuid = GuidHandler.GetGuidOrNewGuid(guidCertificate);
                // Verifica si es actualización
                if (string.IsNullOrEmpty(guidDocument))
                {
                    documentGuid = Guid.NewGuid();
                    isDocumentNew = true;
                }
                else
                {
                    // A malformed guidDocument throws here and is rewrapped by the outer catch.
                    documentGuid = new Guid(guidDocument);
                }

                MetadataEstatus documentStatus;
                // Lucene path: the body is stored under documentGuid, then a matching earlier
                // document redirects documentGuid to its own guid.
                if (typeStorage.Equals("Lucene")) {
                    var doc = new DocumentAuxiliarCtas_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, comprobanteExtBase, obSession.ControlTagSaci.timeZone);
                    doc.SetDocumentBody();

                    documentGuidByDuplicated = doc.IsDuplicated();
                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(documentGuid))
                        {
                            documentGuid = documentGuidByDuplicated;
                        }
                    }
                    else
                    {
                        if (isDocumentNew)
                        {
                            // Only a new document that matched nothing is given its first
                            // Provisional status record.
                            new DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Provisional);
                        }
                    }
                }
                else
                {
                    IDigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
                    // Non-Lucene path: the hash of the serialized transformed receipt is the
                    // duplicate key searched in the company index.
                    var documentHash = Util.GetHashCodeFromString(Serializer.SerializeObject(comprobanteExtBase));
                    var searchResult = digitalStorage.SearchDocument(obSession.ControlTagSaci.GuidDSL, "\"hash:" + documentHash + "\"");
                    // When several rows match the hash, the GuidDocument of the last row that has
                    // one wins.
                    foreach (string row in searchResult.rows)
                    {
                        List<StorageBaseEntities.IndexTerm> datos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(row);
                        if (datos != null)
                        {
                            foreach (StorageBaseEntities.IndexTerm indexTerm in datos)
                            {
                                if (indexTerm.Name == "GuidDocument")
                                {
                                    documentGuidByDuplicated = new Guid(indexTerm.Value);
                                    break;
                                }
                            }
                        }
                    }

                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(documentGuid))
                        {
                            documentGuid = documentGuidByDuplicated;
                        }
                    }
                }

                strGuidDocument = documentGuid.ToString();

                // Semaphore slot for this document; it is taken before the inner try, so a refusal
                // here needs no release.
                ProviderSemaphore.canProcessProviderException(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage);

                try
                {
                    documentStatus = MetadataEstatus.Provisional;

                    // Unlike the folio method, the non-Lucene back end also reads the stored
                    // status here, so an existing document already past Provisional skips
                    // pre-issue.
                    if (typeStorage.Equals("Lucene"))
                    {
                        DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                        if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                        {
                            documentStatus = (MetadataEstatus)statusDocument.Status;
                        }
                    }
                    else
                        { documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString()); }

                    // A reused guid that still reads as Provisional gets a second look through the
                    // Lucene metadata; the non-Lucene back end keeps the status just read.
                    if (!isDocumentNew)
                    {
                        if (documentStatus == MetadataEstatus.Provisional)
                        {
                            if (typeStorage.Equals("Lucene"))
                            {
                                var metadataDocument = new DigitalStorage.Documents.DocumentAuxiliarCtas_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, obSession.ControlTagSaci.timeZone).GetMetadata();

                                if (metadataDocument != null)
                                {
                                    documentStatus = Serializer.DeserializeObject<MetadataEstatus>(Serializer.SerializeObject(metadataDocument.MetadataApp));
                                }
                            }
                        }
                    }

                    SessionType sessionType = SessionType.Web;
                    try
                    {
                        Session sessionGuidInstance = new Session() { guid = guidSession };
                        ISessionServices sessionService = new SessionServicesClient();
                        sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                        sessionType = sessionGuidInstance.aplication.type;
                        //token
                        SaciTokenManagment.Instance.ValidarToken(sessionType, sessionService.GetValue(sessionGuidInstance, "SEC_LIC_TOKEN"));
                    }
                    catch (Exception ex)
                    {
                        // The catch rethrows only token failures; other session-service failures
                        // leave sessionType at Web.
                        if (ex.Message.Contains("Token")) throw ex;
                    }

                    // Pre-issue runs only from Provisional, followed by a fresh status read from
                    // whichever back end is in use.
                    if (documentStatus == MetadataEstatus.Provisional)
                    {
                        CallAsyncServices call = new CallAsyncServices(sessionType);
                        call.PreIssueAuxiliarCtas_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, comprobanteExtBase, obSession.ControlTagSaci, additionalAccounting);

                        if (typeStorage.Equals("Lucene"))
                        {
                            DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                            if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                            {
                                documentStatus = (MetadataEstatus)statusDocument.Status;
                            }
                        }
                        else
                        {
                            documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString());
                        }
                    }

                    // The issue step needs Initialized and a final status of Issued or Stamped.
                    if (documentStatus == MetadataEstatus.Initialized)
                    {
                        if (finalStatus == MetadataEstatus.Issued || finalStatus == MetadataEstatus.Stamped)
                        {
                            CallAsyncServices call = new CallAsyncServices(sessionType);
                            call.IssueAuxiliarCtas_1_3(obSession.ControlTagSaci.GuidDSL, certGuid, documentGuid, comprobanteExtBase,
                                obSession.ControlTagSaci, password, isDemo, additionalAccounting);

                            if (typeStorage.Equals("Lucene"))
                            {
                                DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                                if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                                {
                                    documentStatus = (MetadataEstatus)statusDocument.Status;
                                }
                            }               
                            else
                            {
                                documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString());
                            }
                        }
                    }

                }
                finally
                {
                    // The slot is released on both success and failure before the final status is
                    // evaluated.
                    ProviderSemaphore.setValueProcess(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage, null);
                }

                // Stamped returns early, Error throws 12035, anything else returns the same guid
                // below.
                if (!(documentStatus == MetadataEstatus.Issued && finalStatus == MetadataEstatus.Stamped))
                {
                    if (documentStatus == MetadataEstatus.Stamped)
                    {
                        return strGuidDocument;
                    }
                    if (documentStatus == MetadataEstatus.Error)
                    {
                        throw new ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12035").SaciMessage, "12035");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs and rewraps, keeping CodeError only for exceptions that were already
                // ExceptionDSL.
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }

            return strGuidDocument;
        }

        public ValidationDocument[] SetDocument_XML_SetMetadataChargingProcess(string guidSession, UploadDocument document, MetadataChargingProcess metaData)
        {
            // Forwards to a new StampService on each call; this class adds nothing to the request
            // or result.
            return new StampService().SetDocument_XML_SetMetadataChargingProcess(guidSession, document, metaData);
        }

        /// <summary>
        /// Obtiene la hora del servidor
        /// </summary>
        /// <param name="guidSession">Guid de sesión de cliente SACI</param>
        /// <returns>Regresa la fecha y hora actual</returns>
        public DateTime GetCurrenPactDateTime(string guidSession)
        {
            // Server time comes from a new StampService on each call.
            return new StampService().GetCurrenPactDateTime(guidSession);
        }
        public DateTime GetCurrenPactDateTimeRetenciones(string guidSession)
        {
            // The session is fetched, but only its failures are observed, and they are just
            // logged; the time itself comes from a TimeDifference built with the name
            // "URLRetenciones".
            Session sessionGuidInstance = new Session() { guid = guidSession };
            try
            {
                ISessionServices sessionService = new SessionServicesClient();
                sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
            }
            catch (Exception ex)
            {
                Logger.Write("NoCatched: " + ex.Message);
            }
            ITimeDifferenceWorkflow timeDifference = new TimeDifference("URLRetenciones");
            return timeDifference.GetCurrenPactDateTime();
        }
        /// <summary>
        /// Obtiene el Timbre Fiscal del lado del PAC
        /// </summary>
        /// <param name="guidSession">Guid de sesión de cliente SACI</param>
        /// <param name="guidDocument">Guid identificador del documento</param>
        /// <returns></returns>
        public TimbreFiscalDigital GetTimbre(string guidSession, string guidDocument)
        {
            // Stamp lookup forwards to a new StampService.
            return new StampService().GetTimbre(guidSession, guidDocument);
        }
        public void RelateSessionWorker()
        {
            // Forwards to the static ProcessDocumentsWorkerMonitor.RelateSessionWorker; no session
            // or instance state is involved.
            ProcessDocumentsWorkerMonitor.RelateSessionWorker();
        }

        /// <summary>
        /// Obtiene la cadena original del documento
        /// </summary>
        /// <param name="guidSession">Identificador de la sesión SACI</param>
        /// <param name="guidDocument">Identificador del documento</param>
        /// <param name="documentType">Tipo de documento</param>
        /// <returns>Regresa la cadena origina del documento</returns>
        public string GetOriginalString(string guidSession, string guidDocument, MetadataType documentType)
        {
            // Original-string retrieval forwards to a new StampService.
            return new StampService().GetOriginalString(guidSession, guidDocument, documentType);
        }

        /// <summary>
        /// Valida la clave del certificado
        /// </summary>
        /// <param name="guidSession">Guid de sesión de cliente SACI</param>
        /// <param name="guidCertificate">Certificado guid</param>
        /// <param name="password">Password del certificado</param>
        /// <param name="rfc">RFC del contribuyente</param>
        /// <returns>Regresa true si la clave del certificado es válida, de lo contrario, false.</returns>
        public bool ValidateCertificatePassword(string guidSession, string guidCertificate, string password, string rfc)
        {
            // Forwards to ValidateCertificatePasswordBase on a new StampService, passing all four
            // arguments unchanged.
            return new StampService().ValidateCertificatePasswordBase(guidSession, guidCertificate, password, rfc);
        }

        /// <summary>
        /// Carga la sesión y autoriza el método invocado
        /// </summary>
        /// <param name="guidSession">Guid de la sesión</param>
        /// <param name="currentMethod">Metodo invocado</param>
        /// <returns>La sesión cargada</returns>
        private ObSession SessionLoad(string guidSession, MethodBase currentMethod)
        {
            // Placeholder only; any failure in the try throws, so callers never receive this empty
            // instance.
            ObSession objSession = new ObSession();
            try
            {
                // Reads the session's "ObSession" value through the shared client and converts it
                // with SessionHandler into the object whose ControlTagSaci supplies GuidDSL, time
                // zone and licensing data.
                objSession = new SessionHandler().GetSession(_sessionService.GetValueObSession(new Session() { guid = guidSession }, "ObSession"));

                // The feature guid comes from the Feature attribute of the method passed in, so
                // authorization covers only callers that pass MethodBase.GetCurrentMethod() from a
                // method carrying that attribute; new Guid throws if the attribute text is not a
                // guid.
                string strFeatureGuid = GuidFeatureAttribute.Get(currentMethod.GetCustomAttributes(typeof(FeatureAttribute), true));
                ISecurityService securityService = new SecurityServicesClient();
                securityService.Authorize(guidSession, new Guid(strFeatureGuid));
            }
            catch (Exception ex)
            {
                // Loading and authorization failures both become ExceptionDSL code 12401, whose
                // message is the converted SaciMessage, " : " and the original message, with an
                // inner exception carrying "12401 : " plus the same text.
                throw new ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12401").SaciMessage + " : " + ex.Message, "12401", new Exception("12401" + " : " + ex.Message));
            }
            return objSession;
        }

        /// <summary>
        /// Realiza el timbrado de documentos de tipo Contabilidad
        /// </summary>
        /// <param name="guidSession">Guid de sesión de cliente SACI</param>
        /// <param name="guidCertificate">Guid del documento que contiene los datos del certificado</param>
        /// <param name="password">Password que contiene el certificado</param>
        /// <param name="comprobanteSACI">Datos del recibo de tipo Contabilidad</param>
        /// <param name="isDemo">Define si el timbrado es en modo demostración</param>
        /// <param name="finalStatus">Estado final con el que finalizara la emisión del documento</param>
        /// <returns>Regresa el Guid del documento emitido</returns>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string StampingAccounting_1_3(string guidSession, string guidCertificate, string password, string guidDocument, PolizasSACI_1_3 comprobanteSACI, bool isDemo, AdditionalAccounting additionalAccounting, MetadataEstatus finalStatus)
        {
            // Same status steps as the other accounting methods for the PolizasPeriodo schema, but
            // with no per-document ProviderSemaphore slot around them.
            Guid documentGuid = new Guid();
            Guid documentGuidByDuplicated = new Guid();
            string strGuidDocument = string.Empty;
            bool isDocumentNew = false;
            string rootElement = "www.sat.gob.mx/esquemas/ContabilidadE/1_1/PolizasPeriodo";
            string targetNamespace = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/PolizasPeriodo";

            try
            {
                // The transform and certificate parsing run before SessionLoad here, so a
                // malformed receipt fails before the caller is authorized.
                var comprobanteExtBase = FiscalDocumentSerializer.TransformXmlDoc<PolizasSACI_1_3>(comprobanteSACI, rootElement, targetNamespace);

                Guid certGuid = GuidHandler.GetGuidOrNewGuid(guidCertificate);
                // Authorization comes after the transform in this method but still before any
                // storage access.
                ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                ProviderLock.canProcessExclusive(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document);
                // Verifica si es actualización
                if (string.IsNullOrEmpty(guidDocument))
                {
                    documentGuid = Guid.NewGuid();
                    isDocumentNew = true;
                }
                else
                {
                    documentGuid = new Guid(guidDocument);
                }
                // Read after the guid is chosen and kept in a local, since this method has no
                // finally that needs it.
                string typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);
                MetadataEstatus documentStatus;
                // Lucene path: body write, duplicate check and, for a new document, the first
                // Provisional record.
                if (typeStorage.Equals("Lucene"))
                {
                    var doc = new DocumentAccounting_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, comprobanteExtBase, obSession.ControlTagSaci.timeZone);

                    doc.SetDocumentBody();

                    documentGuidByDuplicated = doc.IsDuplicated();
                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(documentGuid))
                        {
                            documentGuid = documentGuidByDuplicated;
                        }
                    }
                    else
                    {
                        if (isDocumentNew)
                        {
                            new DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Provisional);
                        }
                    }
                }
                else
                {
                    // Non-Lucene path: the receipt hash is searched in the company index, and the
                    // last matching row's GuidDocument wins.
                    IDigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
                    var documentHash = Util.GetHashCodeFromString(Serializer.SerializeObject(comprobanteExtBase));
                    var searchResult = digitalStorage.SearchDocument(obSession.ControlTagSaci.GuidDSL, "\"hash:" + documentHash + "\"");
                    foreach (string row in searchResult.rows)
                    {
                        List<StorageBaseEntities.IndexTerm> datos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(row);
                        if (datos != null)
                        {
                            foreach (StorageBaseEntities.IndexTerm indexTerm in datos)
                            {
                                if (indexTerm.Name == "GuidDocument")
                                {
                                    documentGuidByDuplicated = new Guid(indexTerm.Value);
                                    break;
                                }
                            }
                        }
                    }

                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(documentGuid))
                        {
                            documentGuid = documentGuidByDuplicated;
                        }
                    }
                }

                strGuidDocument = documentGuid.ToString();

                // The status steps below run without a semaphore slot from this class, so two
                // concurrent calls on one guid both reach them.
                documentStatus = MetadataEstatus.Provisional;

                if (typeStorage.Equals("Lucene"))
                {
                    DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                    if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                    {
                        documentStatus = (MetadataEstatus)statusDocument.Status;
                    }
                }

                if (!isDocumentNew)
                {
                    if (documentStatus == MetadataEstatus.Provisional)
                    {
                        if (typeStorage.Equals("Lucene"))
                        {
                            var metadataDocument = new DigitalStorage.Documents.DocumentAccounting_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, obSession.ControlTagSaci.timeZone).GetMetadata();

                            if (metadataDocument != null)
                            {
                                documentStatus = Serializer.DeserializeObject<MetadataEstatus>(Serializer.SerializeObject(metadataDocument.MetadataApp));
                            }
                        }
                        // Only the stored status becomes Initialized; the local documentStatus
                        // stays Provisional, so the pre-issue step below still runs and its
                        // re-read then picks up whatever storage holds.
                        if (documentStatus == MetadataEstatus.Provisional)
                        {
                            if (typeStorage.Equals("Lucene"))
                            {
                                new DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Initialized);
                            }
                        }
                    }
                }

                // The session type picks the CallAsyncServices flavour; only token failures are
                // rethrown from this block.
                SessionType sessionType = SessionType.Web;
                try
                {
                    Session sessionGuidInstance = new Session() { guid = guidSession };
                    ISessionServices sessionService = new SessionServicesClient();
                    sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                    sessionType = sessionGuidInstance.aplication.type;
                    //token
                    SaciTokenManagment.Instance.ValidarToken(sessionType, sessionService.GetValue(sessionGuidInstance, "SEC_LIC_TOKEN"));
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("Token")) throw ex;
                }

                // Pre-issue from Provisional, then a fresh status read.
                if (documentStatus == MetadataEstatus.Provisional)
                {
                    CallAsyncServices call = new CallAsyncServices(sessionType);

                    call.PreIssueAccounting_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, comprobanteExtBase, obSession.ControlTagSaci, additionalAccounting);

                    if (typeStorage.Equals("Lucene"))
                    {
                        DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                        if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                        {
                            documentStatus = (MetadataEstatus)statusDocument.Status;
                        }
                    }
                    else
                    { documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString()); }
                }

                // Issue only from Initialized and only when the final status requested is Issued
                // or Stamped.
                if (documentStatus == MetadataEstatus.Initialized)
                {
                    if (finalStatus == MetadataEstatus.Issued || finalStatus == MetadataEstatus.Stamped)
                    {
                        CallAsyncServices call = new CallAsyncServices(sessionType);

                        call.IssueAccounting_1_3(obSession.ControlTagSaci.GuidDSL, certGuid, documentGuid, comprobanteExtBase, obSession.ControlTagSaci,
                            password, isDemo, additionalAccounting);

                        if (typeStorage.Equals("Lucene"))
                        {
                            DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                            if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                            {
                                documentStatus = (MetadataEstatus)statusDocument.Status;
                            }
                        }
                        else
                        {
                            documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString());
                        }
                    }
                }

                // Stamped returns at once, Error throws 12035, any other status returns the same
                // guid after the catch.
                if (!(documentStatus == MetadataEstatus.Issued && finalStatus == MetadataEstatus.Stamped))
                {
                    if (documentStatus == MetadataEstatus.Stamped)
                    {
                        return strGuidDocument;
                    }

                    if (documentStatus == MetadataEstatus.Error)
                    {
                        throw new ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12035").SaciMessage, "12035");
                    }
                }
            }
            catch (Exception ex)
            {
                // HandleError logs and the exception is rewrapped with its CodeError when it had
                // one.
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }

            return strGuidDocument;
        }

        /// <summary>
        /// Realiza el timbrado de documentos de tipo Balanza de Comprobación
        /// </summary>
        /// <param name="guidSession">Guid de sesión de cliente SACI</param>
        /// <param name="guidCertificate">Guid del documento que contiene los datos del certificado</param>
        /// <param name="password">Password que contiene el certificado</param>
        /// <param name="comprobanteSACI">Datos del recibo de tipo Balanza de Comprobación</param>
        /// <param name="isDemo">Define si el timbrado es en modo demostración</param>
        /// <param name="finalStatus">Estado final con el que finalizara la emisión del documento</param>
        /// <returns>Regresa el Guid del documento emitido</returns>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string StampingBriefAccounting_1_3(string guidSession, string guidCertificate, string password, string guidDocument, BalanzaSACI_1_3 comprobanteSACI, bool isDemo, AdditionalAccounting additionalAccounting, MetadataEstatus finalStatus)
        {
            // Follows the AuxiliarCtas flow for the BalanzaComprobacion schema, adding a retry of
            // the storage name and an Initialized promotion for reused guids on both back ends.
            Guid documentGuid = new Guid();
            Guid documentGuidByDuplicated = new Guid();
            string strGuidDocument = string.Empty;
            bool isDocumentNew = false;
            string rootElement = "www.sat.gob.mx/esquemas/ContabilidadE/1_1/BalanzaComprobacion";
            string targetNamespace = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/BalanzaComprobacion";
            string typeStorage = string.Empty;
            try
            {
                // The receipt is transformed before the session is loaded, as in
                // StampingAccounting_1_3.
                var comprobanteExtBase = FiscalDocumentSerializer.TransformXmlDoc<BalanzaSACI_1_3>(comprobanteSACI, rootElement, targetNamespace);
                Guid certGuid = GuidHandler.GetGuidOrNewGuid(guidCertificate);
                ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                ProviderLock.canProcessExclusive(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document);
                typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

                // When the first lookup returns null, empty or whitespace, the storage name is
                // requested again with the same arguments after a DigitalStorage instance is
                // constructed; if it is still null, the first Equals call below throws and the
                // outer catch rewraps it.
                if (string.IsNullOrWhiteSpace(typeStorage))
                {
                    IDigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
                    typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);
                }

                // Verifica si es actualización
                if (string.IsNullOrEmpty(guidDocument))
                {
                    documentGuid = Guid.NewGuid();
                    isDocumentNew = true;
                }
                else
                {
                    documentGuid = new Guid(guidDocument);
                }

                MetadataEstatus documentStatus;
                // Lucene path: the body is stored and a matching earlier document redirects
                // documentGuid.
                if (typeStorage.Equals("Lucene")) {
                    var doc = new DocumentBriefAccounting_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, comprobanteExtBase, obSession.ControlTagSaci.timeZone);

                    doc.SetDocumentBody();

                    documentGuidByDuplicated = doc.IsDuplicated();
                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(documentGuid))
                        {
                            documentGuid = documentGuidByDuplicated;
                        }
                    }
                    else
                    {
                        if (isDocumentNew)
                        {
                            new DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Provisional);
                        }
                    }
                }
                else
                {
                    // Non-Lucene path: duplicate lookup by the hash of the serialized receipt.
                    IDigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
                    var documentHash = Util.GetHashCodeFromString(Serializer.SerializeObject(comprobanteExtBase));
                    var searchResult = digitalStorage.SearchDocument(obSession.ControlTagSaci.GuidDSL, "\"hash:" + documentHash + "\"");
                    foreach (string row in searchResult.rows)
                    {
                        List<StorageBaseEntities.IndexTerm> datos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(row);
                        if (datos != null)
                        {
                            foreach (StorageBaseEntities.IndexTerm indexTerm in datos)
                            {
                                if (indexTerm.Name == "GuidDocument")
                                {
                                    documentGuidByDuplicated = new Guid(indexTerm.Value);
                                    break;
                                }
                            }
                        }
                    }

                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(documentGuid))
                        {
                            documentGuid = documentGuidByDuplicated;
                        }
                    }
                }

                strGuidDocument = documentGuid.ToString();

                // The semaphore slot is taken outside the inner try and released by its finally.
                ProviderSemaphore.canProcessProviderException(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage);

                try
                {
                    documentStatus = MetadataEstatus.Provisional;

                    // Both back ends report the current status here before the reuse check.
                    if (typeStorage.Equals("Lucene"))
                    {
                        DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                        if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                        {
                            documentStatus = (MetadataEstatus)statusDocument.Status;
                        }
                    }
                    else
                    { documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString()); }

                    // For a reused guid still Provisional, Lucene reads the metadata through
                    // DocumentBriefAccounting and the other back end re-reads the stored status;
                    // if it stays Provisional, only the stored value moves to Initialized.
                    if (!isDocumentNew)
                    {
                        if (documentStatus == MetadataEstatus.Provisional)
                        {
                            if (typeStorage.Equals("Lucene"))
                            {
                                var metadataDocument = new DigitalStorage.Documents.DocumentBriefAccounting(obSession.ControlTagSaci.GuidDSL, documentGuid, obSession.ControlTagSaci.timeZone).GetMetadata();

                                if (metadataDocument != null)
                                {
                                    documentStatus = Serializer.DeserializeObject<MetadataEstatus>(Serializer.SerializeObject(metadataDocument.MetadataApp));
                                }
                            }
                            else
                            { documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString()); }

                            if (documentStatus == MetadataEstatus.Provisional)
                            {
                                if (typeStorage.Equals("Lucene"))
                                {
                                    new DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Initialized);
                                }
                                else
                                {
                                    // Non-Lucene storage records the Initialized state as
                                    // DocumentMetadata through SetMetadataApp rather than through
                                    // a status record.
                                    new DigitalStorage.DigitalStorage().SetMetadataApp(guidSession, guidDocument, MetadataAppType.DocumentMetadata, MetadataEstatus.Initialized.ToString());
                                }
                            }
                        }
                    }

                    // Session type for CallAsyncServices, with Web as fallback and token failures
                    // rethrown.
                    SessionType sessionType = SessionType.Web;
                    try
                    {
                        Session sessionGuidInstance = new Session() { guid = guidSession };
                        ISessionServices sessionService = new SessionServicesClient();
                        sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                        sessionType = sessionGuidInstance.aplication.type;
                        //token
                        SaciTokenManagment.Instance.ValidarToken(sessionType, sessionService.GetValue(sessionGuidInstance, "SEC_LIC_TOKEN"));
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("Token")) throw ex;
                    }

                    // Because the local value is still Provisional after the promotion above,
                    // pre-issue runs on reused guids too.
                    if (documentStatus == MetadataEstatus.Provisional)
                    {
                        new CallAsyncServices(sessionType).PreIssueBriefAccounting_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, comprobanteExtBase, obSession.ControlTagSaci,
                            additionalAccounting);

                        if (typeStorage.Equals("Lucene"))
                        {
                            DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                            if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                            {
                                documentStatus = (MetadataEstatus)statusDocument.Status;
                            }
                        }
                        else
                        { documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString()); }
                    }

                    // Issue from Initialized when Issued or Stamped is requested, then re-read the
                    // status.
                    if (documentStatus == MetadataEstatus.Initialized)
                    {
                        if (finalStatus == MetadataEstatus.Issued || finalStatus == MetadataEstatus.Stamped)
                        {
                            CallAsyncServices call = new CallAsyncServices(sessionType);
                            call.IssueBriefAccounting_1_3(obSession.ControlTagSaci.GuidDSL, certGuid, documentGuid, comprobanteExtBase,
                                obSession.ControlTagSaci, password, isDemo, additionalAccounting);

                            if (typeStorage.Equals("Lucene"))
                            {
                                DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                                if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                                {
                                    documentStatus = (MetadataEstatus)statusDocument.Status;
                                }
                            }
                            else
                            {
                                documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString());
                            }
                        }
                    }

                }
                finally
                {
                    // Released whether or not the steps above threw.
                    ProviderSemaphore.setValueProcess(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage, null);
                }

                // Stamped returns early, Error throws 12035, everything else returns the guid.
                if (!(documentStatus == MetadataEstatus.Issued && finalStatus == MetadataEstatus.Stamped))
                {
                    if (documentStatus == MetadataEstatus.Stamped)
                    {
                        return strGuidDocument;
                    }
                    if (documentStatus == MetadataEstatus.Error)
                    {
                        throw new ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12035").SaciMessage, "12035");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and rewrapped with any existing CodeError.
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }

            return strGuidDocument;
        }

        /// <summary>
        /// Realiza el timbrado de documentos de tipo Catalogo
        /// </summary>
        /// <param name="guidSession">Guid de sesión de cliente SACI</param>
        /// <param name="guidCertificate">Guid del documento que contiene los datos del certificado</param>
        /// <param name="password">Password que contiene el certificado</param>
        /// <param name="comprobanteSACI">Datos del recibo de tipo Catalogo</param>
        /// <param name="isDemo">Define si el timbrado es en modo demostración</param>
        /// <param name="finalStatus">Estado final con el que finalizara la emisión del documento</param>
        /// <returns>Regresa el Guid del documento emitido</returns>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string StampingAccountingCatalog_1_3(string guidSession, string guidCertificate, string password, string guidDocument, CatalogoSACI_1_3 comprobanteSACI,
            bool isDemo, AdditionalAccounting additionalAccounting, MetadataEstatus finalStatus)
        {
            // Catalog variant of the accounting flow, for the CatalogoCuentas schema; new
            // non-Lucene documents get Initialized metadata before the semaphore is taken.
            Guid documentGuid = new Guid();
            Guid documentGuidByDuplicated = new Guid();
            string strGuidDocument = string.Empty;
            bool isDocumentNew = false;
            string rootElement = "www.sat.gob.mx/esquemas/ContabilidadE/1_1/CatalogoCuentas";
            string targetNamespace = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/CatalogoCuentas";
            string typeStorage = string.Empty;
            try
            {
                // Transform first, then session, lock and storage name, as in the balance method.
                var comprobanteExtBase = FiscalDocumentSerializer.TransformXmlDoc<CatalogoSACI_1_3>(comprobanteSACI, rootElement, targetNamespace);

                Guid certGuid = GuidHandler.GetGuidOrNewGuid(guidCertificate);
                ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                ProviderLock.canProcessExclusive(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document);
                typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

                // Verifica si es actualización
                if (string.IsNullOrEmpty(guidDocument))
                {
                    documentGuid = Guid.NewGuid();
                    isDocumentNew = true;
                }
                else
                {
                    documentGuid = new Guid(guidDocument);
                }

                MetadataEstatus documentStatus;
                // Lucene path: body write, duplicate redirect and first Provisional record for new
                // documents.
                if (typeStorage.Equals("Lucene")) {
                    var doc = new DocumentAccountingCatalog_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, comprobanteExtBase, obSession.ControlTagSaci.timeZone);

                    doc.SetDocumentBody();

                    documentGuidByDuplicated = doc.IsDuplicated();
                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(documentGuid))
                        {
                            documentGuid = documentGuidByDuplicated;
                        }
                    }
                    else
                    {
                        if (isDocumentNew)
                        {
                            new DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Provisional);
                        }
                    }
                }
                else
                {
                    // Non-Lucene path: duplicate lookup by hash; the last matching row wins.
                    IDigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
                    var documentHash = Util.GetHashCodeFromString(Serializer.SerializeObject(comprobanteExtBase));
                    var searchResult = digitalStorage.SearchDocument(obSession.ControlTagSaci.GuidDSL, "\"hash:" + documentHash + "\"");
                    foreach (string row in searchResult.rows)
                    {
                        List<StorageBaseEntities.IndexTerm> datos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(row);
                        if (datos != null)
                        {
                            foreach (StorageBaseEntities.IndexTerm indexTerm in datos)
                            {
                                if (indexTerm.Name == "GuidDocument")
                                {
                                    documentGuidByDuplicated = new Guid(indexTerm.Value);
                                    break;
                                }
                            }
                        }
                    }

                    // A redirect to an earlier document skips the metadata write; only a new
                    // document that matched nothing records Initialized metadata right away.
                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(documentGuid))
                        {
                            documentGuid = documentGuidByDuplicated;
                        }
                    }
                    else if (isDocumentNew)
                    {
                        digitalStorage.SetMetadataApp(guidSession, documentGuid.ToString(), MetadataAppType.DocumentMetadata, MetadataEstatus.Initialized.ToString());
                    }
                }

                strGuidDocument = documentGuid.ToString();

                // Per-document semaphore slot taken just before the inner try.
                ProviderSemaphore.canProcessProviderException(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage);

                try
                {
                    documentStatus = MetadataEstatus.Provisional;

                    // Status from either back end; undefined Lucene values leave Provisional in
                    // place.
                    if (typeStorage.Equals("Lucene"))
                    {
                        DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                        if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                        {
                            documentStatus = (MetadataEstatus)statusDocument.Status;
                        }
                    }
                    else
                    { documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString()); }

                    // For reused guids still Provisional, Lucene metadata is checked and, when it
                    // is null, the DigitalStorage status is used instead.
                    if (!isDocumentNew)
                    {
                        if (documentStatus == MetadataEstatus.Provisional)
                        {
                            if (typeStorage.Equals("Lucene"))
                            {
                                var metadataDocument = new DigitalStorage.Documents.DocumentAccountingCatalog_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, obSession.ControlTagSaci.timeZone).GetMetadata();

                                if (metadataDocument != null)
                                {
                                    documentStatus = Serializer.DeserializeObject<MetadataEstatus>(Serializer.SerializeObject(metadataDocument.MetadataApp));
                                }
                                else
                                { documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString()); }
                            }

                            // Still Provisional: the stored state moves to Initialized on either
                            // back end while the local value stays Provisional, so pre-issue below
                            // still runs.
                            if (documentStatus == MetadataEstatus.Provisional)
                            {
                                if (typeStorage.Equals("Lucene"))
                                {
                                    new DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Initialized);
                                }
                                else
                                {
                                    new DigitalStorage.DigitalStorage().SetMetadataApp(guidSession, guidDocument, MetadataAppType.DocumentMetadata, MetadataEstatus.Initialized.ToString());
                                }
                            }
                        }
                    }

                    // Session type lookup; only exceptions mentioning "Token" escape this block.
                    SessionType sessionType = SessionType.Web;
                    try
                    {
                        Session sessionGuidInstance = new Session() { guid = guidSession };
                        ISessionServices sessionService = new SessionServicesClient();
                        sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                        sessionType = sessionGuidInstance.aplication.type;
                        //token
                        SaciTokenManagment.Instance.ValidarToken(sessionType, sessionService.GetValue(sessionGuidInstance, "SEC_LIC_TOKEN"));
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("Token")) throw ex;
                    }

                    // Pre-issue from Provisional and a fresh status read.
                    if (documentStatus == MetadataEstatus.Provisional)
                    {
                        CallAsyncServices call = new CallAsyncServices(sessionType);
                        call.PreIssueAccountingCatalog_1_3(obSession.ControlTagSaci.GuidDSL, documentGuid, comprobanteExtBase, obSession.ControlTagSaci, additionalAccounting);

                        if (typeStorage.Equals("Lucene"))
                        {
                            DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                            if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                            {
                                documentStatus = (MetadataEstatus)statusDocument.Status;
                            }
                        }
                        else
                        { documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString()); }
                    }

                    // Issue from Initialized when the requested final status is Issued or Stamped.
                    if (documentStatus == MetadataEstatus.Initialized)
                    {
                        if (finalStatus == MetadataEstatus.Issued || finalStatus == MetadataEstatus.Stamped)
                        {
                            CallAsyncServices call = new CallAsyncServices(sessionType);
                            call.IssueAccountingCatalog_1_3(obSession.ControlTagSaci.GuidDSL, certGuid, documentGuid, comprobanteExtBase, obSession.ControlTagSaci,
                                password, isDemo, additionalAccounting);

                            if (typeStorage.Equals("Lucene"))
                            {
                                DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                                if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                                {
                                    documentStatus = (MetadataEstatus)statusDocument.Status;
                                }
                            }
                            else
                            { documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(guidSession, documentGuid.ToString()); }
                        }
                    }

                }
                finally
                {
                    // The slot is released before the outcome checks.
                    ProviderSemaphore.setValueProcess(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage, null);
                }

                // Stamped returns, Error throws 12035, anything else returns the guid.
                if (!(documentStatus == MetadataEstatus.Issued && finalStatus == MetadataEstatus.Stamped))
                {
                    if (documentStatus == MetadataEstatus.Stamped)
                    {
                        return strGuidDocument;
                    }
                    if (documentStatus == MetadataEstatus.Error)
                    {
                        throw new ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12035").SaciMessage,
                            "12035");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and rewrapped with any existing CodeError.
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }

            return strGuidDocument;
        }

        /// <summary>
        /// Envía la la información de un documento digital de tipo stream
        /// </summary>
        /// <param name="stream">documento stream</param>
        /// <returns>Guid del archivo temporal</returns>
        public string SendDoctoDigitalStream(Stream stream)
        {
            FileStream file = null;
            // The generated guid both names the temporary file and is returned;
            // StampingDoctoDigital_1_0 and StampingDoctoDigital rebuild the same StrTmp path from
            // it and delete the file after reading it.
            Guid fileGuid = Guid.NewGuid();

            try
            {
                // The folder is resolved against Environment.CurrentDirectory, so the writer and
                // the later readers must run with the same working directory for the paths to
                // match.
                var tempPath = Path.Combine(Environment.CurrentDirectory, "StrTmp");
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                var fileName = fileGuid.ToString() + ".txt";
                string filePath = Path.Combine(Environment.CurrentDirectory, "StrTmp", fileName);
                // FileMode.Create replaces an existing file of the same name; the name comes from
                // a fresh guid.
                file = File.Open(filePath, FileMode.Create, FileAccess.Write);

                byte[] buffer = new byte[4096];
                int bytesRead = 0;
                // Copies in 4096-byte chunks until Read returns 0, printing one dot per chunk: a
                // 10,000-byte stream takes three writes of 4096, 4096 and 1808 bytes and prints
                // three dots.
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Console.Write(".");
                    file.Write(buffer, 0, bytesRead);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown as ExceptionDSL, with a CodeError only when the
                // failure already was one.
                Logger.Write("NoCatched: " + ex.Message);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }
            finally
            {
                // Both the file and the incoming stream are closed on success and on failure, so
                // the caller's stream cannot be read again after this call.
                if (file != null)
                {
                    file.Close();
                }

                if (stream != null)
                {
                    stream.Close();
                }
            }

            return fileGuid.ToString();
        }

        /// <summary>
        /// Realiza el timbrado de Documentos Digitales de tipo Stream o Archivo
        /// </summary>
        /// <param name="guidSession">Guid de sesión de cliente SACI</param>
        /// <param name="guidCertificate">Guid del documento que contiene los datos del certificado</param>
        /// <param name="password">Password que contiene el certificado</param>
        /// <param name="guidDocument">Guid del DoctoDigital existente</param>
        /// <param name="guidFileStream">Guid del documento de tipo stream</param>
        /// <param name="isDemo">Define si el timbrado es en modo demostración</param>
        /// <param name="finalStatus">Estado final con el que finalizara la emisión del documento</param>
        /// <param name="documentType">Tipo del Documento Digital a Generar</param>
        /// <returns>Regresa el guid del DoctoDigital generado</returns>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string StampingDoctoDigital_1_0(string guidSession, string guidCertificate, string password, string guidDocument, string guidFileStream,
            bool isDemo, AdditionalAccounting additionalAccounting, MetadataType documentType, MetadataEstatus finalStatus)
        {
            Guid documentGuid = new Guid();
            Guid documentGuidByDuplicated = new Guid();
            string strGuidDocument = string.Empty;
            bool isDocumentNew = false;
            string typeStorage = string.Empty;
            try
            {
                // Guid.Parse followed by ToString turns the caller's text into the lower-case
                // hyphenated form that SendDoctoDigitalStream used for the file name; text that is
                // not a guid throws FormatException, which the outer catch rewraps.
                var fileName = Guid.Parse(guidFileStream).ToString() + ".txt";
                var streamFilePath = Path.Combine(Environment.CurrentDirectory, "StrTmp", fileName);
                FileStream file = File.Open(streamFilePath, FileMode.Open);
                MemoryStream ms = new MemoryStream();
                file.CopyTo(ms);
                file.Close();
                // The temporary file is deleted as soon as it is copied, before SessionLoad, so a
                // second call with the same stream guid cannot open it, even if this call later
                // fails authorization.
                File.Delete(streamFilePath);

                // The uploaded bytes are decoded as UTF-8 and deserialized into the
                // DoctoDigital_1_0 object used for the body, duplicate check and issue call.
                var comprobanteExtBase = Serializer.DeserializeObject<DSLCommon.CFDI.DoctoDigital_1_0>(Serializer.UTF8ByteArrayToString(ms.ToArray()));
                Guid certGuid = GuidHandler.GetGuidOrNewGuid(guidCertificate);
                ObSession obSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                ProviderLock.canProcessExclusive(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document);
                typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

                // Verifica si es actualización
                if (string.IsNullOrEmpty(guidDocument))
                {
                    documentGuid = Guid.NewGuid();
                    isDocumentNew = true;
                }
                else
                {
                    documentGuid = new Guid(guidDocument);
                    isDocumentNew = true;
                }

                // This method uses the Lucene document and status classes whatever the company's
                // storage name; typeStorage only feeds the semaphore calls.
                var doc = new DocumentDoctoDigital_1_0(obSession.ControlTagSaci.GuidDSL, documentGuid, comprobanteExtBase, obSession.ControlTagSaci.timeZone);
                doc.SetDocumentBody();

                documentGuidByDuplicated = doc.IsDuplicated();
                if (documentGuidByDuplicated != Guid.Empty)
                {
                    if (!documentGuidByDuplicated.Equals(documentGuid))
                    {
                        documentGuid = documentGuidByDuplicated;
                    }
                }
                else
                {
                    // A new document that matched nothing starts directly at Initialized here, not
                    // Provisional, so it can reach the issue step on this call.
                    if (isDocumentNew)
                    {
                        new DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Initialized);
                    }
                }

                strGuidDocument = documentGuid.ToString();

                ProviderSemaphore.canProcessProviderException(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage);

                // Declared before the try so the outcome checks after the finally can read it.
                MetadataEstatus documentStatus = MetadataEstatus.Provisional;
                try
                {
                    DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                    if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                    {
                        documentStatus = (MetadataEstatus)statusDocument.Status;
                    }

                    // A document still Provisional has its metadata consulted; if it stays
                    // Provisional, only the stored value becomes Initialized, the local value does
                    // not, so the issue step is skipped on this call and the guid is returned
                    // unissued.
                    if (documentStatus == MetadataEstatus.Provisional)
                    {
                        var metadataDocument = new DigitalStorage.Documents.DocumentDoctoDigital_1_0(obSession.ControlTagSaci.GuidDSL, documentGuid, obSession.ControlTagSaci.timeZone).GetMetadata();

                        if (metadataDocument != null)
                        {
                            documentStatus = Serializer.DeserializeObject<MetadataEstatus>(Serializer.SerializeObject(metadataDocument.MetadataApp));
                        }

                        if (documentStatus == MetadataEstatus.Provisional)
                        {
                            new DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Initialized);
                        }
                    }

                    // Only the session type is needed here; no token check is made, and lookup
                    // failures are logged with Web as fallback.
                    SessionType sessionType = SessionType.Web;
                    try
                    {
                        Session sessionGuidInstance = new Session() { guid = guidSession };
                        ISessionServices sessionService = new SessionServicesClient();
                        sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                        sessionType = sessionGuidInstance.aplication.type;
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("NoCatched: " + ex.Message);
                    }

                    // Unlike the accounting methods, issuing here does not consult finalStatus:
                    // any Initialized document is issued and its status re-read.
                    if (documentStatus == MetadataEstatus.Initialized)
                    {
                        new CallAsyncServices(sessionType).IssueDoctoDigital_1_0(obSession.ControlTagSaci.GuidDSL, certGuid, documentGuid,
                            comprobanteExtBase, obSession.ControlTagSaci, password, isDemo, additionalAccounting);

                        statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();
                        if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                        {
                            documentStatus = (MetadataEstatus)statusDocument.Status;
                        }
                    }

                }
                finally
                {
                    ProviderSemaphore.setValueProcess(obSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage, null);
                }

                // Issued returns the guid; otherwise Stamped returns it, Error throws 12035 and
                // any other status also returns it.
                if (documentStatus != MetadataEstatus.Issued)
                {
                    if (documentStatus == MetadataEstatus.Stamped)
                    {
                        return strGuidDocument;
                    }
                    if (documentStatus == MetadataEstatus.Error)
                    {
                        throw new ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12035").SaciMessage, "12035");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures, including the 12035 error, are logged and rewrapped.
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }

            return strGuidDocument;
        }

        /// <summary>
        /// Retorna el estatus de una lista de documentos digitales
        /// </summary>
        /// <param name="sessionGuid">Identificador de la sesion</param>
        /// <param name="rfc">RFC del contribuyente</param>
        /// <param name="parametersList">Lista que contiene el conjunto de guid's de los Documentos Digitales</param>
        /// <returns>Lista de resultados que contiene el estatus de cada Documento Digital del conjunto</returns>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public List<DoctoDigitalStatusResult> GetDoctoDigitalStatusList(string sessionGuid, string rfc, List<DoctoDigitalStatusParameters> parametersList)
        {
            try
            {
                List<DoctoDigitalStatusResult> dslist = new List<DoctoDigitalStatusResult>();

                // Items are processed one at a time in list order, so the result list lines up
                // index by index with parametersList; a null list throws inside the try and comes
                // back as ExceptionDSL.
                foreach (DoctoDigitalStatusParameters item in parametersList)
                {
                    // GetDoctoDigitalStatus turns most failures into a result with ProcessStatus
                    // 4, but its session fetch runs before its own try, so a failure there aborts
                    // the whole list.
                    dslist.Add(this.GetDoctoDigitalStatus(sessionGuid, rfc, item));
                }

                return dslist;
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }
        }

        /// <summary>
        /// Remueve documento encolado
        /// </summary>
        /// <param name="sessionGuid">Identificador de la sesion</param>
        /// <param name="guidsDoctos">lista de guids de documento</param>
        /// <returns>Lista de resultados que contiene el estatus de cada Documento Digital del conjunto</returns>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public List<DoctoDigitalStatusRemove> RemoveDocQueue(string sessionGuid, string[] guidsDoctos)
        {
            List<DoctoDigitalStatusRemove> ddstatuslist = new List<DoctoDigitalStatusRemove>();
            // One TblQueue instance serves as both values and filter for every delete and query;
            // only IdDocAPP is set, and each iteration overwrites it.
            TblQueue objCampos = new TblQueue();
            try
            {
                string applicationType = "";
                // Finds the application type that selects the queue database; failures are only
                // logged and leave the type empty.
                try
                {
                    Session sessionGuidInstance = new Session() { guid = sessionGuid };
                    ISessionServices sessionService = new SessionServicesClient();
                    sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                    applicationType = sessionGuidInstance.aplication.type.ToString();
                }
                catch (Exception ex)
                {
                    Logger.Write("NoCatched: " + ex.Message);
                }
                // Called for authorization only, after the type lookup; the loaded session is not
                // kept.
                SessionLoad(sessionGuid, MethodBase.GetCurrentMethod());
                // WebClient sessions use the Web queue database; any other type, an empty one
                // included, is passed through unchanged.
                var bdse = new BDSession(objCampos, applicationType == SessionType.WebClient.ToString() ? SessionType.Web.ToString() : applicationType);

                foreach (string docguid in guidsDoctos)
                {
                    objCampos.IdDocAPP.Valor = docguid;
                    // Deletes the rows for this guid, then queries with the same object to see
                    // whether any remain.
                    bdse.EliminaRegistro(objCampos);

                    var table = bdse.ConsultaDT(objCampos, objCampos);
                    DoctoDigitalStatusRemove removeStatus = new DoctoDigitalStatusRemove();
                    removeStatus.DocumentGuid = docguid;
                    // 1 means no row for the guid is left after the delete and 0 means at least
                    // one still is; a guid that was never queued also reports 1.
                    removeStatus.Status = table.Rows.Count > 0 ? 0 : 1;
                    ddstatuslist.Add(removeStatus);
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the loop, and the statuses gathered so far are discarded with
                // the rethrow.
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }
            
            return ddstatuslist;
        }
        /// <summary>
        /// Retorna el estatus de un Documento Digital
        /// </summary>
        /// <param name="sessionGuid">Identificador de la sesion</param>
        /// <param name="rfc">RFC del contribuyente</param>
        /// <param name="parameters">Documento Digital a evaluar</param>
        /// <returns>Resultado que contiene el estatus del Documento Digital</returns>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public DoctoDigitalStatusResult GetDoctoDigitalStatus(string sessionGuid, string rfc, DoctoDigitalStatusParameters parameters)
        {
            string strDoctoDigitalGuid = parameters.DocumentGuid;
            DoctoDigitalStatusResult result = null;
            
            string documentHash = string.Empty;
            int queueRowFound = 0;
            string qryAppStatus = "";
            int documentAppStatus = 0;
            
            TblQueue objCampos = new TblQueue();
            List<TblBase> resultQueryList = null;
            
            // Replaced by the MetadataType.DPIVA number before it is written to a queue row.
            int documentTypeDefault = 15;
            
            string serialNumber = "";
            int apptype = 0;
            string licenciaToken = "";
            // Code and description reported when neither the queue nor storage knows the document.
            string errorCode = "00000";
            string errorDescription = "No se encontró el documento solicitado";
            string errorType = "";
            string[] errorMessage = null;
            // The session is fetched before the try, so a session-service failure propagates
            // instead of producing a result; the fetched session is reused for the "Verificador"
            // lookups.
            Session session = new Session() { guid = sessionGuid };            
            ISessionServices sessionService = new SessionServicesClient();
            session = sessionService.GetSession(session);

            try
            {                
                // Defaults returned when nothing is found: ProcessStatus and DocumentStatus 0,
                // acknowledgment Pending and empty texts.
                result = new DoctoDigitalStatusResult();
                result.DocumentGuid = strDoctoDigitalGuid;
                result.ProcessStatus = 0;
                result.DocumentStatus = 0;
                result.AcknowledgmentStatus = (int)SaciEntities.Indexer.StatusAck.Pending;
                result.OperationNum = "";
                result.PdfAcknowledgmentGuid = "";
                result.XmlAcknowledgmentGuid = "";
                result.ErrorCode = "";
                result.ErrorDescription = "";
                result.ErrorType = "";
                // An authorization failure here is caught by this method's own catch and comes
                // back as ProcessStatus 4 with the split message rather than as an exception.
                ObSession OBSession = this.SessionLoad(sessionGuid , MethodBase.GetCurrentMethod());

                string applicationType = "";
                try
                {
                    Session sessionGuidInstance = new Session() { guid = sessionGuid };                    
                    sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                    applicationType = sessionGuidInstance.aplication.type.ToString();
                }
                catch (Exception ex)
                {
                    Logger.Write("NoCatched: " + ex.Message);
                }
                // WebClient sessions share the Web queue database.
                var bdse = new BDSession(objCampos, applicationType == SessionType.WebClient.ToString() ? SessionType.Web.ToString() : applicationType);
                
                //Se obtiene estado del PSRDD
                TblQueue queueFilter = new TblQueue();
                queueFilter.IdDocAPP.Valor = strDoctoDigitalGuid;
                resultQueryList = bdse.ConsultaList(new TblQueue(), queueFilter);
                //Fin. Se obtiene estado del PSRDD
                if (resultQueryList.Count > 0)
                {
                    result.ProcessStatus = Convert.ToInt32(((TblQueue)resultQueryList[0]).Estado.Valor);
                    result.AcknowledgmentStatus = Convert.ToInt32(((TblQueue)resultQueryList[0]).StatusAck.Valor);
                    result.OperationNum = ((TblQueue)resultQueryList[0]).NoOperacion.Valor;
                    result.ErrorCode = ((TblQueue)resultQueryList[0]).CodError.Valor;
                    result.ErrorDescription = ((TblQueue)resultQueryList[0]).DescError.Valor;
                    queueRowFound = 1;

                    // A queue status of 5 is reported to the caller as 0, and the row's Estado and
                    // BandProceso are both reset to "0" in the queue table.
                    if (result.ProcessStatus == 5)
                    {
                        result.ProcessStatus = 0;
                        TblQueue resetValues = new TblQueue();
                        resetValues.BandProceso.Valor = "0";
                        resetValues.Estado.Valor = "0";
                        TblQueue resetFilter = new TblQueue();
                        resetFilter.IdDocAPP.Valor = strDoctoDigitalGuid;
                        bdse.ActualizaRegistro(resetValues, resetFilter);
                    }

                    // When the row's serial differs from the session's license serial, the row's
                    // serial, activation code, site code and "Verificador" value are overwritten
                    // with the current session's values.
                    if (OBSession.ControlTagSaci.licenciamiento.Serial != ((TblQueue)resultQueryList[0]).NumSerie.Valor)
                    {
                        TblQueue licenseValues = new TblQueue();
                        TblQueue licenseFilter = new TblQueue();
                        licenseFilter.IdDocAPP.Valor = strDoctoDigitalGuid;
                        licenseValues.NumSerie.Valor = OBSession.ControlTagSaci.licenciamiento.Serial;
                        licenseValues.ActCodigo.Valor = OBSession.ControlTagSaci.licenciamiento.CodigoActivacion;
                        licenseValues.SitCodigo.Valor = OBSession.ControlTagSaci.licenciamiento.CodigoSitio;
                        licenseValues.VerCodigo.Valor = sessionService.GetValue(session, "Verificador");
                        bdse.ActualizaRegistro(licenseValues, licenseFilter);
                    }
                }

                //Se obtiene Datos de Storage 
                DigitalStorageClient dsClient = new DigitalStorageClient();
                string[] docGuid = new string[] { strDoctoDigitalGuid };
                string[] fields = new string[] { "GuidAcusePDF", "GuidAcuseXML", "hash", "appStatus", "type", "rfc", "noOperacion" };
                // Requests seven fields for the single guid from the storage service.
                string[][] values = dsClient.GetDocumentFieldValues(sessionGuid, "guid", docGuid, fields);
                // Storage data is used only when exactly one row comes back with "1" as its first
                // element; the reads match the field list shifted by one place, so index 1 is
                // GuidAcusePDF, 2 GuidAcuseXML, 4 appStatus and 7 noOperacion.
                if ((values.Length == 1) && (values[0][0] == "1"))
                {
                    result.PdfAcknowledgmentGuid = values[0][1];
                    result.XmlAcknowledgmentGuid = values[0][2];
                    result.OperationNum = values[0][7];
                    // The hash is computed from the stored XML and is used only when a queue row
                    // is created below.
                    documentHash = PSRDDInterface.GetHash(dsClient.GetXMLDocument(sessionGuid, parameters.DocumentGuid));
                    qryAppStatus = values[0][4];
                    // Enum.Parse ignores case here; an appStatus text that names no member throws
                    // and the method returns ProcessStatus 4.
                    documentAppStatus = (int)Enum.Parse(typeof(GetDocumentStatusResponseGetDocumentStatusResult), qryAppStatus, true);

                    result.DocumentStatus = documentAppStatus;
                    // DocumentStatus holds the number of a
                    // GetDocumentStatusResponseGetDocumentStatusResult value but is compared with
                    // MetadataEstatus members, so these checks rely on the two enums sharing
                    // numbers; Cancelled and Queueing both set ProcessStatus 101, with
                    // acknowledgment Error and Cancel respectively.
                    if (result.DocumentStatus == (int)MetadataEstatus.Cancelled)
                    {                        
                        result.AcknowledgmentStatus = (int)SaciEntities.Indexer.StatusAck.Error;
                        result.ProcessStatus = 101;
                    }
                    if (result.DocumentStatus == (int)MetadataEstatus.Queueing)
                    {
                        result.AcknowledgmentStatus = (int)SaciEntities.Indexer.StatusAck.Cancel; 
                        result.ProcessStatus = 101;
                    }
                    // A document stored as Issued with no queue row is enqueued here; its
                    // BandProceso is queueRowFound, which is "0" on this path, and its StatusAck
                    // copies the acknowledgment status computed so far.
                    if (documentAppStatus == (int)GetDocumentStatusResponseGetDocumentStatusResult.Issued && queueRowFound == 0)
                    {
                        serialNumber = OBSession.ControlTagSaci.licenciamiento.Serial;
                        apptype = (int)session.aplication.type;
                        licenciaToken = sessionService.GetValue(session, "Verificador");
                        documentTypeDefault = (int)MetadataType.DPIVA;
                        TblQueue objAgrega = new TblQueue();
                        objAgrega.IdEmpresa.Valor = OBSession.ControlTagSaci.GuidDSL;
                        objAgrega.IdDocAPP.Valor = strDoctoDigitalGuid;
                        objAgrega.IdDocPSRDD.Valor = strDoctoDigitalGuid;
                        objAgrega.Estado.Valor = "0";
                        objAgrega.APPComentario.Valor = "";
                        objAgrega.LlaveAPP.Valor = "";
                        objAgrega.FechaPeticion.Valor = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"); 
                        objAgrega.BandProceso.Valor = queueRowFound + "";
                        objAgrega.HashDocto.Valor = documentHash;
                        objAgrega.TipoDoctoPSRDD.Valor = "1";
                        objAgrega.RFC.Valor = rfc;
                        objAgrega.CodError.Valor = "";
                        objAgrega.DescError.Valor = "";
                        objAgrega.TipoError.Valor = "";
                        objAgrega.TipoDoctoADD.Valor = documentTypeDefault + "";
                        objAgrega.TipoAplication.Valor = apptype + "";
                        objAgrega.VerCodigo.Valor = licenciaToken;
                        objAgrega.ActCodigo.Valor = OBSession.ControlTagSaci.licenciamiento.CodigoActivacion;
                        objAgrega.NumSerie.Valor = serialNumber;
                        objAgrega.SitCodigo.Valor = OBSession.ControlTagSaci.licenciamiento.CodigoSitio;
                        objAgrega.StatusAck.Valor = result.AcknowledgmentStatus.ToString();
                        // Only two-element entries whose first element equals the Priority name,
                        // ignoring case, set Prioridad, and the last such entry wins; for example
                        // {"priority", "2"} sets it to "2".
                        if(parameters.ExtraData != null)
                        {
                            foreach (string[] extraDataItem in parameters.ExtraData)
                            {
                                if ((extraDataItem != null) && (extraDataItem.Length == 2) && (extraDataItem[0].ToLower().Equals(ExtraParams.Priority.ToString().ToLower()))) { objAgrega.Prioridad.Valor = extraDataItem[1]; }
                            }
                        }
                        objAgrega.FileName.Valor = parameters.FileName;                        
                        bdse.InsertaRegistro(objAgrega);
                        // After enqueuing, the caller sees ProcessStatus 0 and an empty operation
                        // number, even if storage held one.
                        result.ProcessStatus = 0;
                        result.OperationNum = "";
                    }
                }
                else
                {
                    // Neither storage nor the queue knows the document: ProcessStatus 5 with code
                    // "00000" and the not-found description; if only a queue row exists, its
                    // values stand.
                    if (queueRowFound == 0)
                    {
                        result.ProcessStatus = 5;

                        result.ErrorCode = errorCode;
                        result.ErrorDescription = errorDescription;
                        result.ErrorType = errorType;
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is split on '-': "E10 - Bad certificate" gives code "E10" and
                // description "Bad certificate"; two or more hyphens give three or more parts, and
                // code and description keep their earlier values.
                result.ProcessStatus = 4;
                errorMessage = ex.Message.Split(new char[] { '-' });
                if (errorMessage.Length == 1)
                {                                            
                    result.ErrorDescription = errorMessage[0].Trim();
                }else if(errorMessage.Length == 2)
                {
                    result.ErrorCode = errorMessage[0].Trim();
                    result.ErrorDescription = errorMessage[1].Trim();
                }                
                result.ErrorType = errorType;
            }

            return result;
        }

        private DocumentParameters AddMetadataAPP(DocumentParameters baseParams, string indexName, string guidDoc)
        {
            IDigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
            // Nothing is added when any "metadata" item already exists, so a second call does not
            // duplicate entries.
            if (!baseParams.GetParameterItems("metadata").Any())
            {
                // The document is looked up by guid in the given index, and only the first row is
                // read.
                SaciEntities.Indexer.QueryViewerRows documentSearched = digitalStorage.SearchDocument(indexName, "\"guid:" + guidDoc + "\"");
                if (documentSearched.rows.Count() > 0)
                {
                    List<StorageBaseEntities.IndexTerm> documentInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(documentSearched.rows[0]);
                    string documentType = baseParams.GetParameterValue("document", "type");

                    // Each value comes from the index term of the same name through First, which
                    // throws InvalidOperationException when a term is missing; dates are reparsed
                    // and written in the sortable "s" format, and the stored term "TotalPayRoll"
                    // is published under the key "TotalPayroll".
                    if (documentType.Equals("Nomina33", StringComparison.InvariantCultureIgnoreCase))
                    {
                        baseParams.Parameters.Add(new Parameter() { Type = "metadata", Key = "metadatatype", Value = "AdditionalNominas" });
                        baseParams.Parameters.Add(new Parameter() { Type = "metadata", Key = "StartPeriodDate", Value = string.Format("{0:s}", DateTime.Parse(documentInfo.First(i => i.Name == "StartPeriodDate").Value)) });
                        baseParams.Parameters.Add(new Parameter() { Type = "metadata", Key = "EndPeriodDate", Value = string.Format("{0:s}", DateTime.Parse(documentInfo.First(i => i.Name == "EndPeriodDate").Value)) });
                        baseParams.Parameters.Add(new Parameter() { Type = "metadata", Key = "Year", Value = documentInfo.First(i => i.Name == "Year").Value });
                        baseParams.Parameters.Add(new Parameter() { Type = "metadata", Key = "SalaryType", Value = documentInfo.First(i => i.Name == "SalaryType").Value });
                        baseParams.Parameters.Add(new Parameter() { Type = "metadata", Key = "TotalPayroll", Value = documentInfo.First(i => i.Name == "TotalPayRoll").Value });
                        baseParams.Parameters.Add(new Parameter() { Type = "metadata", Key = "Period", Value = documentInfo.First(i => i.Name == "Period").Value });
                    }else if (documentType.Equals("Retencion33", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Retention documents get only the metadata type and the ClaveDescripcion
                        // term.
                        baseParams.Parameters.Add(new Parameter() { Type = "metadata", Key = "metadatatype", Value = "AdditionalRetenciones" });
                        baseParams.Parameters.Add(new Parameter() { Type = "metadata", Key = "ClaveDescripcion", Value = documentInfo.First(i => i.Name == "ClaveDescripcion").Value });
                    }
                }
            }
            // The same instance is returned with the additions made in place.
            return baseParams;
        }

        /// <summary>
        /// Realiza el timbrado de Documentos del tipo CFDi
        /// </summary>
        /// <param name="xmlParams">Parámetros en xml del documento a timbrar y servicios adicionales a aplicar</param>
        /// <returns>Regresa un resultado en xml con el guid del documento así como resultados de los servicios adicionales que se aplicaron</returns>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string StampDocument(string xmlParams)
        {
            var parameters = new DocumentParameters(xmlParams);
            var result = new DocumentResult(parameters.Version);
            // Desktop is the fallback when the session lookup fails; in that case no "apptype"
            // parameter is added, although StampDocument_worker parses that parameter with
            // Enum.Parse when the document is queued.
            var apptype = SessionType.Desktop;
            var sessionGuid = parameters.GetParameterValue(STR_SESSION, "id");
            Session sessionGuidInstance = null;
            string typeStorage = string.Empty;
            try
            {
                sessionGuidInstance = new Session() { guid = sessionGuid };
                ISessionServices sessionService = new SessionServicesClient();
                sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                apptype = sessionGuidInstance.aplication.type;
                parameters.Parameters.Add(new Parameter() { Type = STR_SESSION, Key = "apptype", Value = sessionGuidInstance.aplication.type.ToString() });
            }
            catch (Exception ex)
            {
                Logger.Write("NoCatched: " + ex.Message);
            }

            Guid documentGuid;
            // A present but empty document id is replaced with a new guid that is written back
            // into the parameters; a missing id gets a new guid that is not added to them.
            if (parameters.GetParameterItem("document", "id") != null)
            {                
                var documentId = parameters.GetParameterValue("document", "id");
                documentGuid = documentId == "" ? Guid.NewGuid() : new Guid(documentId);
                parameters.GetParameterItem("document", "id").Value = documentGuid.ToString();
            }
            else
            {
                documentGuid = Guid.NewGuid();
            }

            // Runs outside any try of this method, so authorization errors reach the caller as
            // SessionLoad raised them.
            ObSession OBSession = this.SessionLoad(sessionGuid, MethodBase.GetCurrentMethod());
            try
            {
                ProviderLock.canProcessExclusive(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.Document);
            }
            catch (Exception ex)
            {
                // The caught exception is cast to ExceptionDSL for its CodeError, whose converted
                // AdminPAQCode is put in front of the message with a "|" separator.
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode + "|" + ex.Message, ((ExceptionDSL)ex).CodeError, ex);
            }
            
            typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(OBSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);
            // A null or blank storage name is requested once more before the "Lucene" comparisons.
            if (string.IsNullOrWhiteSpace(typeStorage))
            {
                IDigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
                typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(OBSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);
            }

            // Stores the company index name in the parameters; CallQueueStampDocument and the
            // queued worker read it back from there.
            parameters.Parameters.Add(new Parameter() { Type = STR_SESSION, Key = "indexname", Value = OBSession.ControlTagSaci.GuidDSL });

            // Stamped applies when no finalstatus item exists; when the item exists but does not
            // parse, Enum.TryParse leaves the enum's zero value rather than Stamped.
            MetadataEstatus finalStatus = MetadataEstatus.Stamped;
            if (parameters.GetParameterItem("document", "finalstatus") != null)
            { Enum.TryParse(parameters.GetParameterValue("document", "finalstatus"), out finalStatus); }

            try
            {
                // A refused semaphore slot is logged as critical and rethrown; no release is
                // attempted, as the slot was not taken.
                ProviderSemaphore.canProcessProviderException(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage);
            }
            catch(DSLCommon.ExceptionDSL ex)
            {
                LoggerMessage<StampServiceDocStyle>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                throw ex;
            }
            
            // Initialized is the default for Lucene statuses that are not defined in
            // MetadataEstatus.
            MetadataEstatus documentStatus = MetadataEstatus.Initialized;
            try
            {
                if (typeStorage.Equals("Lucene"))
                {
                    DocumentStatus statusDocument = new DocumentStatusDS(documentGuid, OBSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                    if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                    {
                        documentStatus = (MetadataEstatus)statusDocument.Status;
                    }
                }
                else
                {
                    documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(sessionGuid, documentGuid.ToString());
                }

                // The id is added before issuing, so callers receive it even when no issue step
                // runs.
                result.AddResult("document", "id", documentGuid.ToString());

                // An Issued document without reprocesa true is flagged: Lucene stores an error
                // status with an empty ExceptionDSL, and the other back end saves the current
                // status under the SQL type derived from the document type. Convert.ToBoolean
                // accepts "True"/"False" in any case and maps null to false.
                if (documentStatus == MetadataEstatus.Issued && !Convert.ToBoolean(parameters.GetParameterValue("document", "reprocesa")))
                {
                    if (typeStorage.Equals("Lucene"))
                    {
                        new DocumentStatusDS(documentGuid, OBSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatusError(new ExceptionDSL("", ""));
                    }
                    else
                    {
                        StorageBaseEntities.DocumentStatus objDocument = new StorageBaseEntities.DocumentStatus();

                        objDocument.DocumentGuid = documentGuid;
                        objDocument.Status = (int)documentStatus;

                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatus(OBSession.ControlTagSaci.GuidDSL, objDocument, DSLCommon.Add.Type.getSQLDoctoType(parameters.GetParameterValue("document", "type")));
                    }
                }

                string doctype = parameters.GetParameterValue("document", "type");
            
                // Non-Lucene payroll and retention documents get their metadata from the index
                // before issuing; other types and Lucene storage skip this.
                if (!typeStorage.Equals("Lucene"))
                {
                    if (doctype.Equals("Nomina33", StringComparison.InvariantCultureIgnoreCase) || doctype.Equals("Retencion33", StringComparison.InvariantCultureIgnoreCase))
                    {
                        parameters = this.AddMetadataAPP(parameters, OBSession.ControlTagSaci.GuidDSL, documentGuid.ToString());
                    }
                }
                // Issues from Initialized or Provisional, or from any status when reprocesa is
                // true; the call fills result by reference.
                if (documentStatus == MetadataEstatus.Initialized || documentStatus == MetadataEstatus.Provisional || Convert.ToBoolean(parameters.GetParameterValue("document", "reprocesa")))
                {
                    new CallAsyncServices(apptype).IssueDocument(parameters, ref result);
                }

            }
            finally
            {
                // Released before the final status read, even when issuing threw.
                ProviderSemaphore.setValueProcess(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, documentGuid.ToString(), typeStorage, null);
            }

            // Status is read again after issuing to decide whether to queue the stamp step.
            if (typeStorage.Equals("Lucene"))
            {
                DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, OBSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                {
                    documentStatus = (MetadataEstatus)statusDocument.Status;
                }
            }
            else
            {
                documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(sessionGuid, documentGuid.ToString());
            }

            // Only an Issued document whose final status is Stamped is queued; the xml value is
            // cleared before the parameters are serialized into the queue message.
            if (documentStatus == MetadataEstatus.Issued && finalStatus == MetadataEstatus.Stamped)
            {
                parameters.GetParameterItem("document", "xml").Value = "";

                CallQueueStampDocument(parameters, OBSession, sessionGuidInstance, ref result);
            }

            return result.Serialize();
        }

        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string StampingDoctoDigital(string sessionGuid, string rfc, string certificateGuid, string password, string documentGuid, string fileStreamGuid,
            bool isDemo, MetadataType documentType, MetadataEstatus finalStatus, string appComment, string appKey, string fileName, string[][] extraData)
        {
            Guid guidDocument = new Guid();
            Guid documentGuidByDuplicated = Guid.Empty;
            bool isDocumentNew = false;            
            Session sessionGuidInstance = null;
            string strGuidDocument = string.Empty;
            string companyGuid = string.Empty;
            string typeStorage = string.Empty;
            try
            {
                var documentContent = fileStreamGuid;

                Guid parsedFileStreamGuid;

                // fileStreamGuid doubles as content: text that parses as a Guid names a StrTmp
                // file, which is read and deleted, while any other text is used as the document
                // content itself.
                if (Guid.TryParse(fileStreamGuid, out parsedFileStreamGuid))
                {
                    var streamFileName = fileStreamGuid + ".txt";
                    var streamFilePath = Path.Combine(Environment.CurrentDirectory, "StrTmp", streamFileName);
                    documentContent = File.ReadAllText(streamFilePath);
                    File.Delete(streamFilePath);
                }

                Guid certGuid = GuidHandler.GetGuidOrNewGuid(certificateGuid);
                // Authorization and the company check follow the file read, so the temporary file
                // is already gone if they fail.
                ObSession OBSession = this.SessionLoad(sessionGuid, MethodBase.GetCurrentMethod());
                ProviderLock.canProcessExclusive(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.Document);

                // Both branches set isDocumentNew, so a given guid is treated like a generated
                // one.
                if (string.IsNullOrEmpty(documentGuid))
                {
                    guidDocument = Guid.NewGuid();
                    isDocumentNew = true;
                }
                else
                {
                    guidDocument = new Guid(documentGuid);
                    isDocumentNew = true;
                }
                
                typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(OBSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);
                // Lucene path: the duplicate check uses a DocumentDoctoDigital_1_0 built without a
                // receipt object, and a new, non-duplicate document gets a Provisional record.
                if (typeStorage.Equals("Lucene"))
                {
                    var doc = new DocumentDoctoDigital_1_0(OBSession.ControlTagSaci.GuidDSL, guidDocument, null, OBSession.ControlTagSaci.timeZone);
                    doc.SetDocumentBody();
                    
                    documentGuidByDuplicated = doc.IsDuplicated();
                    
                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(guidDocument))
                        {
                            guidDocument = documentGuidByDuplicated;
                        }
                    }
                    else
                    {
                        if (isDocumentNew) { DigitalStorageInterface.SaveUpdateDocumentStatus(guidDocument, OBSession.ControlTagSaci.GuidDSL, MetadataEstatus.Provisional); }
                    }
                }
                else
                {
                    // Non-Lucene path: the hash of the raw document content is the duplicate key,
                    // and the last matching row's GuidDocument wins.
                    IDigitalStorage digitalStorage = new DigitalStorage.DigitalStorage();
                    var documentHash = Util.GetHashCodeFromString(documentContent);
                    var searchResult = digitalStorage.SearchDocument(OBSession.ControlTagSaci.GuidDSL, "\"hash:" + documentHash + "\"");
                    foreach (string row in searchResult.rows)
                    {
                        List<StorageBaseEntities.IndexTerm> datos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(row);
                        if (datos != null)
                        {
                            foreach (StorageBaseEntities.IndexTerm indexTerm in datos)
                            {
                                if (indexTerm.Name == "GuidDocument")
                                {
                                    documentGuidByDuplicated = new Guid(indexTerm.Value);
                                    break;
                                }
                            }
                        }
                    }

                    if (documentGuidByDuplicated != Guid.Empty)
                    {
                        if (!documentGuidByDuplicated.Equals(guidDocument))
                        {
                            guidDocument = documentGuidByDuplicated;
                        }
                    }
                }

                strGuidDocument = guidDocument.ToString();
                // companyGuid is set only here, and the finally below releases with it, so a
                // failure before this line releases with an empty company guid.
                companyGuid = OBSession.ControlTagSaci.GuidDSL;

                // Taken inside the outer try; the outer finally releases it on every exit.
                ProviderSemaphore.canProcessProviderException(companyGuid, ProviderProcess.Document, guidDocument.ToString(), typeStorage);

                // Lucene storage may replace this default with a defined stored status; the
                // non-Lucene back end keeps it.
                MetadataEstatus documentStatus = MetadataEstatus.Provisional;

                if (typeStorage.Equals("Lucene"))
                {
                    DocumentStatus status = new DigitalStorage.DocumentStatusDS(guidDocument, OBSession.ControlTagSaci.GuidDSL).GetDocumentStatus();

                    if (Enum.IsDefined(typeof(MetadataEstatus), status.Status))
                    {
                        documentStatus = (MetadataEstatus)status.Status;
                    }
                }

                if (!isDocumentNew)
                {
                    if (documentStatus == MetadataEstatus.Provisional)
                    {
                        if (typeStorage.Equals("Lucene"))
                        {
                            var metadataDocument = new DigitalStorage.Documents.DocumentAccountingCatalog(OBSession.ControlTagSaci.GuidDSL, guidDocument, OBSession.ControlTagSaci.timeZone).GetMetadata();

                            if (metadataDocument != null)
                            {
                                documentStatus = Serializer.DeserializeObject<MetadataEstatus>(Serializer.SerializeObject(metadataDocument.MetadataApp));
                            }
                        }

                        if (documentStatus == MetadataEstatus.Provisional)
                        {
                            DigitalStorageInterface.SaveUpdateDocumentStatus(guidDocument, OBSession.ControlTagSaci.GuidDSL, MetadataEstatus.Initialized);
                        }
                    }
                }

                // Session type for the document factory; failures are logged and Web is kept.
                SessionType sessionType = SessionType.Web;

                try
                {
                    sessionGuidInstance = new Session() { guid = sessionGuid };
                    ISessionServices sessionService = new SessionServicesClient();
                    sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                    sessionType = sessionGuidInstance.aplication.type;
                }
                catch (Exception ex)
                {
                    Logger.Write("NoCatched: " + ex.Message);
                }
                
                // The factory builds the digital document from the content, type, session type and
                // RFC; it carries the Issue, PreIssue and Stamp steps below.
                DoctoDigitalBase doctoDigital = DoctoDigitalFactory.CreateDoctoDigital(new Guid(OBSession.ControlTagSaci.GuidDSL), documentType,
                    guidDocument, documentContent, sessionType, rfc);

                // Only the non-Lucene back end runs PreIssue.
                if (typeStorage != "Lucene") { doctoDigital.PreIssue(); }
                
                // Provisional counts as Initialized in memory only, so issuing proceeds without a
                // stored pre-issue change.
                if (documentStatus == MetadataEstatus.Provisional) { documentStatus = MetadataEstatus.Initialized; }

                if (documentStatus == MetadataEstatus.Initialized)
                {
                    // Issue runs for a final status of Issued or Queueing; Stamped does not
                    // trigger issuing here.
                    if (finalStatus == MetadataEstatus.Issued || finalStatus == MetadataEstatus.Queueing)
                    {
                        doctoDigital.Issue(certGuid, password);

                        if (typeStorage.Equals("Lucene"))
                        {
                            DocumentStatus status = DigitalStorageInterface.GetDocumentStatus(guidDocument, OBSession.ControlTagSaci.GuidDSL);

                            if (Enum.IsDefined(typeof(MetadataEstatus), status.Status))
                            {
                                documentStatus = (MetadataEstatus)status.Status;
                            }
                        }
                        else
                        {
                            documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(sessionGuid, guidDocument.ToString());
                        }
                    }
                }

                // Queueing after a successful issue either stamps locally in demo mode or writes a
                // queue row for later stamping.
                if (documentStatus == MetadataEstatus.Issued && finalStatus == MetadataEstatus.Queueing)
                {
                    if (isDemo)
                    {
                        // Demo documents are stamped by DoctoDigitalUtils and then through the
                        // document's own Stamp step, and no queue row is written.
                        DoctoDigitalUtils.StampDemoDocument(new Guid(OBSession.ControlTagSaci.GuidDSL), guidDocument, doctoDigital);
                        doctoDigital.Stamp();
                    }
                    else
                    {
                        SessionServicesClient sessionService = new SessionServicesClient();

                        // The row records license codes, the caller's comment, key, file name and
                        // RFC, the document type number and a hash of the serialized document,
                        // starting at Estado and BandProceso "0" with StatusAck Pending;
                        // GetDoctoDigitalStatus reads it back by IdDocAPP.
                        TblQueue objCampos = new TblQueue();

                        objCampos.ActCodigo.Valor = OBSession.ControlTagSaci.licenciamiento.CodigoActivacion;
                        objCampos.NumSerie.Valor = OBSession.ControlTagSaci.licenciamiento.Serial;
                        objCampos.VerCodigo.Valor = sessionService.GetValue(sessionGuidInstance, "Verificador");
                        objCampos.IdEmpresa.Valor = OBSession.ControlTagSaci.GuidDSL;
                        objCampos.RFC.Valor = rfc;
                        objCampos.APPComentario.Valor = appComment;
                        objCampos.BandProceso.Valor = "0";
                        objCampos.CodError.Valor = "";
                        objCampos.DescError.Valor = "";
                        objCampos.Estado.Valor = "0";
                        objCampos.FechaPeticion.Valor = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
                        objCampos.HashDocto.Valor = PSRDDInterface.GetHash(doctoDigital.SerializeXmlObject());
                        objCampos.IdDocAPP.Valor = guidDocument.ToString();
                        objCampos.LlaveAPP.Valor = appKey;
                        objCampos.NoOperacion.Valor = "";
                        objCampos.SitCodigo.Valor = OBSession.ControlTagSaci.licenciamiento.CodigoSitio;
                        objCampos.TipoAplication.Valor = ((int)sessionGuidInstance.aplication.type).ToString();
                        objCampos.TipoDoctoADD.Valor = ((int)documentType).ToString();
                        objCampos.TipoDoctoPSRDD.Valor = "1";
                        objCampos.TipoError.Valor = "";
                        objCampos.FileName.Valor = fileName;
                        objCampos.StatusAck.Valor = ((int)SaciEntities.Indexer.StatusAck.Pending).ToString();
                        // As in GetDoctoDigitalStatus, only a two-element entry named Priority,
                        // compared ignoring case, sets Prioridad, and a later match overwrites an
                        // earlier one.
                        if (extraData != null)
                        {
                            foreach (string[] extraDataItem in extraData)
                            {
                                if ((extraDataItem != null) && (extraDataItem.Length == 2) && (extraDataItem[0].ToLower().Equals(ExtraParams.Priority.ToString().ToLower()))) { objCampos.Prioridad.Valor = extraDataItem[1]; }
                            }
                        }
                        // WebClient sessions write to the Web queue database.
                        SessionType tipoSesion = (sessionType == SessionType.WebClient) ? SessionType.Web : sessionType;
                        BDSession bdse = new BDSession(objCampos, tipoSesion.ToString());
                        bdse.InsertaRegistro(objCampos);
                    }
                }
                else
                {
                    // Cancelled and Queueing return the guid, Error throws 12035, and any other
                    // status, Issued without a Queueing request included, falls through to the
                    // same return.
                    if (documentStatus == MetadataEstatus.Cancelled || documentStatus == MetadataEstatus.Queueing) { return strGuidDocument; }
                    if (documentStatus == MetadataEstatus.Error)
                    {
                        throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12035").SaciMessage, "12035");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and rewrapped with their CodeError when present.
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }
            finally
            {
                // Runs on every exit, the early returns included, with whatever company and
                // document guids were set by then.
                ProviderSemaphore.setValueProcess(companyGuid, ProviderProcess.Document, guidDocument.ToString(), typeStorage, null);
            }

            return strGuidDocument;
        }

        /// <summary>
        /// Realiza la Cancelación en el PAC de un documento
        /// </summary>
        /// <param name="CancelDocumentParams">Parámetros en xml del documento a cancelar y servicios adicionales a aplicar</param>
        /// <returns>Regresa un resultado en xml</returns>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string CancelStampingDocument(string CancelDocumentParams)
        {
            DocumentParameters cancelDocumentParameters = new DocumentParameters(CancelDocumentParams);
            DocumentResult result = new DocumentResult();
            string sessionGuid = cancelDocumentParameters.GetParameterValue(STR_SESSION, "id");
            // A fresh process guid keys the semaphore slot and the status record and is what
            // callers get back as the document id, not a guid of the cancelled document.
            Guid guidProcessID = Guid.NewGuid();
            // SessionLoad and the company check run before the try, so their exceptions reach the
            // caller without HandleError or rewrapping.
            ObSession OBSession = this.SessionLoad(sessionGuid, MethodBase.GetCurrentMethod());
            ProviderLock.canProcessExclusive(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.CancelDocument);
            string typeStorage = string.Empty;
            try
            {
                // Enum.Parse without ignoreCase: the type text must match a PACDocumentType member
                // exactly, otherwise ArgumentException goes to the catch.
                PACDocumentType pacDocumentType = (PACDocumentType)Enum.Parse(typeof(PACDocumentType), cancelDocumentParameters.GetParameterValue("document", "type"));
                string serviceType = cancelDocumentParameters.GetParameterValue("service", "type");

                new DigitalStorage.DigitalStorage();
                typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(OBSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

                Guid certGuid = new Guid();
                // The certificate guid is read only for plain cancellations and the two named
                // service types; other service types pass a default Guid to Cancelacion.
                if (String.IsNullOrWhiteSpace(serviceType) || serviceType.Equals("CFDI_3_3_CANCELACION_CFDI_RELACIONADO") || 
                    serviceType.Equals("CFDI_3_3_CANCELACION_PROCESAR_RESPUESTA"))
                {
                    certGuid = GuidHandler.GetGuid(cancelDocumentParameters.GetParameterValue("certificate", "id"));
                }

                ISessionServices sessionService = new SessionServicesClient();
                // Desktop is the fallback session type for the async cancellation call.
                SessionType tipoSesion = SessionType.Desktop;
                try
                {
                    Session sessionGuidInstance = new Session() { guid = OBSession.Guid };
                    sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                    tipoSesion = sessionGuidInstance.aplication.type;
                }
                catch (Exception ex)
                {
                    Logger.Write("NoCatched: " + ex.Message);
                }
                // Slot keyed by the process guid; the catch and the line after the try both
                // release it.
                ProviderSemaphore.canProcessProviderException(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, guidProcessID.ToString(), typeStorage);

                // Plain and related-document cancellations get a status record for the process
                // guid: Initialized on Lucene, Provisional under "Acuse" on the other back end.
                if (string.IsNullOrWhiteSpace(serviceType) || serviceType.Equals("CFDI_3_3_CANCELACION_CFDI_RELACIONADO"))
                {
                    if (typeStorage.Equals("Lucene"))
                    {
                        new DocumentStatusDS(guidProcessID, OBSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Initialized);
                    }
                    else
                    {
                        var canceldoc = new DigitalStorage.DigitalStorage();
                        StorageBaseEntities.DocumentStatus objDocument = new StorageBaseEntities.DocumentStatus();

                        objDocument.DocumentGuid = guidProcessID;
                        objDocument.Status = (int)MetadataEstatus.Provisional;

                        canceldoc.SaveUpdateDocumentStatus(OBSession.ControlTagSaci.GuidDSL, objDocument, "Acuse");
                    }
                }

                Documents.Cancelacion documentoCancelado = new Documents.Cancelacion(OBSession.ControlTagSaci.GuidDSL, certGuid, guidProcessID, OBSession.ControlTagSaci, cancelDocumentParameters);

                string serviceResult = string.Empty;
                if (String.IsNullOrWhiteSpace(serviceType))
                {
                    // With no service type the document type picks the route; a type that matches
                    // no case does nothing here.
                    switch (pacDocumentType)
                    {
                        case PACDocumentType.Factura:
                        case PACDocumentType.Nota:
                        case PACDocumentType.NotaCargo:
                        case PACDocumentType.CartaPorte:
                        case PACDocumentType.Retencion33:
                        case PACDocumentType.ReciboHonorarios33:
                        case PACDocumentType.ReciboHonorarios33Retenciones:
                        case PACDocumentType.TransportistaIndependiente:
                            // These types are cancelled through the delegate's BeginInvoke with no
                            // callback, so this method returns, and releases its slot, before the
                            // cancellation finishes; the result carries only the process id.
                            CallAsyncServices.AsyncCancelCFDIDocument ccall = new CallAsyncServices(tipoSesion).CancelCFDIDocument;
                            ccall.BeginInvoke(OBSession.ControlTagSaci.GuidDSL, certGuid, guidProcessID, OBSession.ControlTagSaci, cancelDocumentParameters, null, null);
                            break;
                        case PACDocumentType.Recepcion:
                        case PACDocumentType.FiscalBill:
                        case PACDocumentType.ElectronicBill:
                            // These types are cancelled synchronously, and the returned XML is
                            // added only when it is not empty.
                            serviceResult = documentoCancelado.CancelDocument(cancelDocumentParameters);
                            if (!string.IsNullOrEmpty(serviceResult))
                            { result.AddResult("document", "xml", serviceResult); }
                            break;
                    }
                }
                else
                {
                    // Each service type calls one Cancelacion operation and returns its XML; an
                    // unknown service type adds nothing to the result.
                    switch (serviceType)
                    {
                        case "CFDI_3_3_CANCELACION_CONSULTA_CFDI":
                            serviceResult = documentoCancelado.EstadoComprobante(cancelDocumentParameters);
                            result.AddResult("document", "xml", serviceResult);
                            break;
                        case "CFDI_3_3_CANCELACION_OBTENER_PETICIONES_PENDIENTES":
                            serviceResult = documentoCancelado.PeticionesCancelacion(cancelDocumentParameters);
                            result.AddResult("document", "xml", serviceResult);
                            break;
                        case "CFDI_3_3_CANCELACION_PROCESAR_RESPUESTA":
                            serviceResult = documentoCancelado.AceptacionRechazo(cancelDocumentParameters);
                            result.AddResult("document", "xml", serviceResult);
                            break;
                        case "CFDI_3_3_CANCELACION_CFDI_RELACIONADO":
                            serviceResult = documentoCancelado.Relacionados(cancelDocumentParameters);
                            result.AddResult("document", "xml", serviceResult);
                            break;
                    }
                }

                // Plain cancellations of these types return the process id; CartaPorte is
                // dispatched in the switch above but is not in this list, so its result gets no
                // id.
                if (pacDocumentType == PACDocumentType.TransportistaIndependiente || pacDocumentType == PACDocumentType.ElectronicBill || pacDocumentType == PACDocumentType.FiscalBill ||
                    pacDocumentType == PACDocumentType.Retencion33 || pacDocumentType == PACDocumentType.ReciboHonorarios33Retenciones || 
                    pacDocumentType == PACDocumentType.ReciboHonorarios33 || pacDocumentType == PACDocumentType.Factura ||
                    pacDocumentType == PACDocumentType.NotaCargo || pacDocumentType == PACDocumentType.Nota || pacDocumentType == PACDocumentType.Recepcion)
                {
                    if (String.IsNullOrWhiteSpace(serviceType))
                    { result.AddResult("document", "id", guidProcessID.ToString()); }                    
                }

                // Related-document queries also return the process id.
                if(!string.IsNullOrWhiteSpace(serviceType) && serviceType.Equals("CFDI_3_3_CANCELACION_CFDI_RELACIONADO"))
                {
                    result.AddResult("document", "id", guidProcessID.ToString());
                }
            }
            catch (Exception ex)
            {
                // Releases the slot before logging and rewrapping the failure.
                if (OBSession != null)
                { ProviderSemaphore.setValueProcess(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, guidProcessID.ToString(), typeStorage, null); }
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }

            // Released on success even while an asynchronous cancellation may still be running.
            ProviderSemaphore.setValueProcess(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, guidProcessID.ToString(), typeStorage, null);

            return result.Serialize();

        }

        /// <summary>
        /// Retorna el estatus de Cancelación de Retención en el Servicio de Cancelación del PAC 
        /// </summary>
        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public ResultadoConsultaFolio SeguimientoCancelacionRetencion(string rfc, string Folio, string guidSession)
        {
            // certGuid is never reassigned, so every call keys its semaphore slot on the same Guid
            // value for the company.
            Guid certGuid = new Guid();
            string typeStorage = string.Empty;
            try
            {
                ObSession OBSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
                typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(OBSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

                ProviderSemaphore.canProcessProviderException(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, certGuid.ToString(), typeStorage);

                try
                {
                    // Clears CompanyCode and serviceId on the loaded session's licensing data
                    // before it is passed to Cancelacion.
                    if (OBSession.ControlTagSaci != null)
                    {
                        OBSession.ControlTagSaci.licenciamiento.CompanyCode = null;
                        OBSession.ControlTagSaci.licenciamiento.serviceId = 0;
                    }

                    // Desktop is the fallback session type; lookup failures are only logged.
                    SessionType tipoSesion = SessionType.Desktop;
                    try
                    {
                        Session sessionGuidInstance = new Session() { guid = OBSession.Guid };
                        ISessionServices sessionService = new SessionServicesClient();
                        sessionGuidInstance = sessionService.GetSession(sessionGuidInstance);
                        tipoSesion = sessionGuidInstance.aplication.type;
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("NoCatched: " + ex.Message);
                    }
                    // The process guid is only handed to Cancelacion; no status record is written
                    // for it.
                    Guid processID = Guid.NewGuid();
                    Documents.Cancelacion documentoCancelado = new Documents.Cancelacion(OBSession.ControlTagSaci.GuidDSL, new Guid(), processID, OBSession.ControlTagSaci, tipoSesion);

                    // Returns from inside the inner try, so the finally releases the slot before
                    // the result reaches the caller.
                    return documentoCancelado.SeguimientoCancelacionRetencion(rfc, Folio);
                }
                finally
                {
                    ProviderSemaphore.setValueProcess(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.Document, certGuid.ToString(), typeStorage, null);
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, MethodBase.GetCurrentMethod().Name);
                throw new ExceptionDSL(ex.Message, (ex as ExceptionDSL)?.CodeError);
            }
        }
        public string StampDocument_worker(Dictionary<string, object> parameters)
        {
            // Reads the XML under "StampDocumentParameters", the key CallQueueStampDocument
            // writes, and deserializes it back into DocumentParameters.
            DocumentParameters stampDocumentParameters = Serializer.DeserializeObject<DocumentParameters>((string)getValueIfExistDictionary(parameters, "StampDocumentParameters"));
            string indexName = stampDocumentParameters.GetParameterValue(STR_SESSION, "indexname");
            Guid documentGuid = new Guid(stampDocumentParameters.GetParameterValue("document", "id"));
            var appType = stampDocumentParameters.GetParameterValue(STR_SESSION, "apptype");
            // Enum.Parse needs the "apptype" parameter that StampDocument adds only when its
            // session lookup succeeds.
            var sessionType = (SessionType)Enum.Parse(typeof(SessionType), appType);
            MetadataEstatus documentStatus = MetadataEstatus.Initialized;
            // The storage back end is chosen from the index name carried in the message rather
            // than from a loaded session.
            if (DigitalStorage.StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false).Equals("Lucene"))
            {
                DocumentStatus statusDocument = new DigitalStorage.DocumentStatusDS(documentGuid, indexName).GetDocumentStatus();

                if (Enum.IsDefined(typeof(MetadataEstatus), statusDocument.Status))
                {
                    documentStatus = (MetadataEstatus)statusDocument.Status;
                }
            }
            else
            {
                documentStatus = (new DigitalStorage.DigitalStorage()).GetDocumentStatus(stampDocumentParameters.GetParameterValue(STR_SESSION, "id"), documentGuid.ToString());
            }
            // Only a document still Issued is stamped; one already stamped or in error is skipped,
            // and the method returns "" either way.
            if (documentStatus == MetadataEstatus.Issued)
            {
                new CallAsyncServices(sessionType).StampDocument(stampDocumentParameters);
            }
            return "";
        }

        /// <summary>
        /// These three entry points forward unchanged to StampDocument_worker; their names follow
        /// the queue names chosen in CallQueueStampDocument.
        /// </summary>
        public string StampDocument_worker_Nominas(Dictionary<string, object> parameters)
        {
            return StampDocument_worker(parameters);
        }
        public string StampDocument_worker_Comercial(Dictionary<string, object> parameters)
        {
            return StampDocument_worker(parameters);
        }
        public string StampDocument_worker_Retenciones(Dictionary<string, object> parameters)
        {
            return StampDocument_worker(parameters);
        }

        private static string CallQueueStampDocument(DocumentParameters stampDocumentParameters, ObSession obSession, Session session, ref DocumentResult result)
        {            
            var documentType = stampDocumentParameters.GetParameterValue("document", "type");
            string queueName = "";
            // new Guid throws when the document id is missing or malformed, before any queue work
            // starts.
            var documentGuid = new Guid(stampDocumentParameters.GetParameterValue("document", "id"));
            var indexName = stampDocumentParameters.GetParameterValue(STR_SESSION, "indexname");
            string typeStorage = DigitalStorage.StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

            // The queue comes from the lower-cased document type: "Retencion33" goes to
            // StampDocument_Retenciones, "Nomina33" to StampDocument_Nominas, and anything else,
            // "Factura" for example, to StampDocument_Comercial.
            if (documentType.ToLower() == "retencion33")
            {
                queueName = "StampDocument_Retenciones";
            }
            else if (documentType.ToLower() == "nomina33")
            {
                queueName = "StampDocument_Nominas";
            }
            else { queueName = "StampDocument_Comercial"; }

            String idCola = String.Empty;
            try
            {
                SaciBus.Implement.Msmq.Queue objGestionMensajes = new SaciBus.Implement.Msmq.Queue(queueName);
                string parametrosxml = Serializer.SerializeObject(stampDocumentParameters);
                Dictionary<string, object> dicc = new Dictionary<string, object>();
                // The key must match the one StampDocument_worker reads with
                // getValueIfExistDictionary.
                dicc.Add("StampDocumentParameters", parametrosxml);
                idCola = objGestionMensajes.Send(dicc).ToString();
                // The message id returned by Send keys a progress record that starts as Working at
                // 0.
                ProgressProvider.GetInitializedQueueProgress(idCola);
                ProgressProvider.UpdateStatus(idCola, StatusQueue.Working, "Inicia Timbrado de documento", 0);
            }
            catch (Exception e)
            {
                // A failed send or progress update is logged, then stored as the document's error
                // status and added to result as a validation error.
                Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(e) + " || " + e.StackTrace, "ExceptionHandling", 1, 1, TraceEventType.Error, "QueueDocument", null));
                if (typeStorage.Equals("Lucene"))
                {
                    // An ExceptionDSL keeps its own message and code in the stored error; any
                    // other exception is stored under code 12499.
                    if (e is ExceptionDSL)
                    {
                        String errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)e).CodeError).AdminPAQCode;

                        new DocumentStatusDS(documentGuid, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)e).Message, ((ExceptionDSL)e).CodeError));
                        result.AddResult("validation", "error", e.Message);
                    }
                    else
                    {
                        String errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(documentGuid, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(e.Message, "12499"));
                        result.AddResult("validation", "error", e.Message);
                    }
                }
                else
                {
                    if (e is ExceptionDSL)
                    {
                        // The non-Lucene back end also needs the index name, the document guid and
                        // the SQL type derived from the document type to store the error.
                        String errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)e).CodeError).AdminPAQCode;

                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)e).Message, ((ExceptionDSL)e).CodeError),
                            indexName, documentGuid.ToString(), DSLCommon.Add.Type.getSQLDoctoType(documentType));
                        result.AddResult("validation", "error", e.Message);
                    }
                    else
                    {
                        String errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new ExceptionDSL(e.Message, "12499"),
                            indexName, documentGuid.ToString(), DSLCommon.Add.Type.getSQLDoctoType(documentType));
                        result.AddResult("validation", "error", e.Message);
                    }
                }
            }

            // Empty when the send failed, otherwise the queue message id.
            return idCola;
        }


        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public bool updateXML(string xpath, string attributeValue, string attributeName, string docguid, string guidSession)
        {
            // Authorizes the caller and supplies the company guid used by both lock calls.
            ObSession OBSession = this.SessionLoad(guidSession, MethodBase.GetCurrentMethod());
            // The UpdateXML check is scoped to this document guid within the company.
            ProviderLock.canProcessExclusive(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.UpdateXML, docguid);
            Utilities.updateXML xmlUpdater = new Utilities.updateXML(xpath, attributeValue, attributeName, new Guid(docguid), OBSession);
            // setAsyncProcess is called for the same company, process and document before the
            // attribute is added.
            ProviderLock.setAsyncProcess(OBSession.ControlTagSaci.GuidDSL, ProviderProcess.UpdateXML, docguid);
            return xmlUpdater.addAttribute();
        }

        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string AdditionalServices(string documentParams, string requestServiceParams)
        {
            // No session is loaded here, so this method's Feature attribute is not checked;
            // parsing and the service call are left to AdditionalServicesPAC.
            AdditionalServicesPAC aspac = new AdditionalServicesPAC();
            DocumentParameters documento = new DocumentParameters(documentParams);
            return aspac.AdditionalServicePAC(documento, requestServiceParams);
        }

        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string GetUrlCaptcha(string urlRequest)
        {
            // Forwards the request URL to GetUrlCaptcha and returns its content unchanged; no
            // session is involved.
            Implement.GetUrlCaptcha guc = new Implement.GetUrlCaptcha(urlRequest);
            return guc.GetURLCaptchaContent();
        }

        [Feature("638C5613-EA72-4C86-9EBB-1B55B9500DA6")]
        public string GetTimbreItems(string xmlParams)
        {
            var parameters = new DocumentParameters(xmlParams);
            DocumentConfigItems configItems = new DocumentConfigItems();
            var result = new DocumentResult();
            // The session id comes from the XML parameters and is used to authorize and find the
            // company.
            ObSession OBSession = this.SessionLoad(parameters.GetParameterValue(STR_SESSION, "id"), MethodBase.GetCurrentMethod());
            // dynamic lets either storage's DocumentComprobante be used through the same calls; a
            // missing member fails at run time with a RuntimeBinderException.
            dynamic comprobanteExtBase;

            if (DigitalStorage.StorageTypeList.getActualStorageName(OBSession.ControlTagSaci.GuidDSL, STR_COMPANY, false).Equals("Lucene"))
            {
                comprobanteExtBase = new DigitalStorage.Documents.DocumentComprobante(OBSession.ControlTagSaci.GuidDSL, 
                    new Guid(parameters.GetParameterValue("document", "id")), "");
            }
            else
            {
                comprobanteExtBase = new StorageBaseEntities.DocumentComprobante(OBSession.ControlTagSaci.GuidDSL,
                    new Guid(parameters.GetParameterValue("document", "id")), parameters.GetParameterValue(STR_SESSION, "id"), "");
            }
            // The config section name is the document's type name plus "timbre", and the keys
            // below add the receipt version: version "3.3" reads the attribute list "timbre3.3"
            // and the path "nodetimbre3.3".
            configItems.LoadConfigItems("StampDocument.config" , comprobanteExtBase.getType().ToString() + "timbre");
            string comprobantVersion = comprobanteExtBase.getComprobantVersion();

            List<string> attributes = new List<string>();
            foreach (DocumentConfigItem itemConfig in configItems.GetConfigItems("timbre" + comprobantVersion))
            {
                attributes.Add(itemConfig.Value);
            }

            // Reads the listed attributes from the stamp node at the configured path.
            var timbreNode = comprobanteExtBase.getNodeAttributes(configItems.GetConfigItemValue("path", "nodetimbre" + comprobantVersion), attributes);
            foreach (var attribute in timbreNode)
            {
                // Each attribute becomes a "timbre" result entry keyed by its name.
                result.AddResult("timbre", attribute.Key, attribute.Value); 
            }
            return result.Serialize();
        }
    }

    /// <summary>
    /// Define el tipo de método a realizar.
    /// </summary>
    public enum RestMethod
    {
        /// <summary>
        /// Método Get.
        /// <para>Se utiliza para consultar un recurso.</para>
        /// </summary>
        GET = 0,
        /// <summary>
        /// Método Put.
        /// <para>Se utiliza para reemplazar un recurso.</para>
        /// </summary>
        PUT = 1,
        /// <summary>
        /// Método Post.
        /// <para>Se utiliza para crear un recurso.</para>
        /// </summary>
        POST = 2,
        /// <summary>
        /// Método Delete.
        /// <para>Se utiliza para eliminar un recurso.</para>
        /// </summary>
        DELETE = 3
    }

    /// <summary>
    /// Define la versión del documento.
    /// </summary>
    public enum pacDocumentType
    {
        /// <summary>
        /// CFDI 3.3
        /// </summary>
        CFDI_3_3 = 0,
    }
}
