/*
 * Runs the issue, pre-issue, cancel and stamp steps for tax documents and electronic accounting
 * files. Each public method builds a document object from the CFDStamp.Documents layer and calls
 * its Issue, PreIssue, Stamp or CancelDocument method. It then records a status and metadata in
 * storage. The name returned by StorageTypeList.getActualStorageName for the index picks the
 * storage path: "Lucene" writes through DocumentStatusDS, and any other name writes through
 * DigitalStorage together with a document type string. Failures are logged with the detailed
 * message and stack trace and then saved as an error status; IssueCFD is the only method that
 * raises a new exception from its catch block. CancelCFDIDocument and StampDocument also check the
 * provider semaphore for the document before working and set a value on it afterwards, and the
 * delegates at the end give signatures for running some of these methods asynchronously.
 */
using CFDStamp.DoctoDigital;
using CFDStamp.Documents;
using DigitalStorage;
using DSLCommon;
using DSLCommon.Add;
using DSLCommon.CFD;
using DSLCommon.CFDI;
using DSLCommon.semaphore;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using SaciEntities.Sessions.Etc;
using StorageBaseEntities;
using System;
using System.Diagnostics;

namespace CFDStamp
{
    /// <summary>
    /// Define los métodos asíncronos que se ejecutan para timbrar por lote(s) de documento(s)
    /// </summary>
    public class CallAsyncServices
    {
        /// <summary>
        /// Application type of this instance: Digital unless the constructor that takes a Type is
        /// used.
        /// </summary>
        private SaciEntities.Sessions.Type _appType = SaciEntities.Sessions.Type.Digital;
        /// <summary>
        /// Second argument of every getActualStorageName call in this class, so each storage lookup
        /// pairs the index name with this same key.
        /// </summary>
        private const string STR_COMPANY = "company";
        /// <summary>
        /// Section name passed to GetParameterValue to read "indexname" from the parameter set in
        /// IssueDocument and StampDocument.
        /// </summary>
        private const string STR_SESSION = "session";
        /// <summary>
        /// Removed from an ExceptionDSL CodeError before the non-Lucene error save in
        /// CancelCFDIDocument; no other method reads it.
        /// </summary>
        private readonly string separador = "⌂";

        /// <summary>
        /// Crea una instancia de la clase asíncrona para ejecutar los métodos de timbre
        /// </summary>
        public CallAsyncServices() { }

        /// <summary>
        /// Crea una instancia de la clase asíncrona para el tipo de aplicación indicado
        /// </summary>
        /// <param name="appType"></param>
        public CallAsyncServices(SaciEntities.Sessions.Type appType) 
        {
            // This is the only place that changes the type; the parameterless constructor keeps
            // the Digital default.
            this._appType = appType;
        }

        /// <summary>
        /// Método asíncrono para emitir un CFD
        /// </summary>
        /// <param name="indexName">Nombre del índice de la instancia.</param>
        /// <param name="guidCertificate">Identificador del certificado que emite el CFD.</param>
        /// <param name="guidDocument">Identificador del CFD a emitir.</param>
        /// <param name="document">Objeto del comprobante CFD.</param>
        /// <param name="controlTag">Objeto del timbre de control.</param>
        /// <param name="password">Contraseña del certificado.</param>
        public void IssueCFD(String indexName, Guid guidCertificate, Guid guidDocument, DSLCommon.CFD.Comprobante document, ControlTagSaci controlTag, String password)
        {
            // The steps run in a fixed order: issue, then status, then metadata. If Issue throws,
            // no PreProcesado status is saved and the catch records the error instead. This method
            // does not look up the storage name, so it always writes through DocumentStatusDS.
            try
            {
                // The document object receives the certificate id and control tag here, while the
                // certificate password goes only to Issue below.
                CFD cfdDocument = new CFD(indexName, guidCertificate, guidDocument, document, controlTag);
                cfdDocument.Issue(password);
                // The PreProcesado status is saved before SetMetadata runs. If SetMetadata throws,
                // the catch then records an error for a document whose status was already written.
                new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.PreProcesado);
                cfdDocument.SetMetadata(true);
            }
            catch (Exception ex)
            {

                // The text is the detailed message, then " || ", then the stack trace. It is used
                // for the log and, on the non-ExceptionDSL path, also in the fault text sent back.
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // Written to the "ExceptionHandling" category with priority 1, event id 1,
                // severity Error and the title "IssueCFD".
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "IssueCFD", null));
                String errorCode = String.Empty;

                // An ExceptionDSL keeps its own message and CodeError and becomes a Client fault.
                // Any other exception is saved under the fixed code "12499" and becomes a Server
                // fault.
                if (ex is ExceptionDSL)
                {
                    // The converted code is joined to the message with "|" in the fault below: a
                    // converted code C and a message M give "C|M".
                    errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;

                    // A new ExceptionDSL is built from only the message and code, so the stored
                    // error carries neither the stack trace nor the original exception.
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    // RaiseException returns the exception that is thrown here. The caught
                    // exception is passed along with it, and the fault message holds the code and
                    // the plain message without the stack trace.
                    throw CustomSoapException.RaiseException(errorCode + "|" + ((ExceptionDSL)ex).Message, eBase, CustomSoapException.FaultCode.Client, ex);
                }
                else
                {
                    // The fixed code goes through the same conversion as an ExceptionDSL code, so
                    // both branches hand the caller a converted code.
                    errorCode = DSLCommon.DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                    // The stored error holds the raw ex.Message, not eBase, even though the fault
                    // thrown next carries eBase.
                    new DigitalStorage.DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                    // Server fault whose message is the converted code, "|", then eBase, so the
                    // caller receives the full detail and stack trace.
                    throw DSLCommon.CustomSoapException.RaiseException(errorCode + "|" + eBase, eBase, DSLCommon.CustomSoapException.FaultCode.Server, ex);
                }
            }

        }


        /// <summary>
        /// Método asíncrono para emitir contabilidades
        /// </summary>
        /// <param name="indexName">Nombre del índice de la instancia</param>
        /// <param name="guidCertificate">Identificador del certificado que emite la contabilidad</param>
        /// <param name="guidDocument">Identificador de la contabilidad a emitir</param>
        /// <param name="document">Objeto de la contabilidad</param>
        /// <param name="additionalAccounting">Datos adicionales del documento</param>
        /// <param name="controlTag">Objeto del timbre de control</param>
        /// <param name="password">Contraseña del certificado</param>
        /// <param name="isDemo">TRUE si el timbre es para un cliente en demo de lo contrario emite FALSO</param>
        public void IssueAccounting_1_3(String indexName, Guid guidCertificate, Guid guidDocument, PolizasSACI_1_3 document
            , ControlTagSaci controlTag, String password, bool isDemo, AdditionalAccounting additionalAccounting)
        {
            // Starts empty so the catch can test it even when getActualStorageName throws. An
            // empty string is not "Lucene", so such a failure is saved through DigitalStorage
            // under "Polizas".
            String storageName = String.Empty;
            try
            {
                // The lookup is inside the try, so a failure to resolve storage is logged and
                // recorded like a failed issue instead of reaching the caller.
                storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);
                Accounting_1_3 accountingDocument = new Accounting_1_3(indexName, guidCertificate, guidDocument, document, controlTag);
                // Issue runs with the certificate password before any status is written. If it
                // throws, neither branch below runs, and only the error status is saved.
                accountingDocument.Issue(password);
                // Exact, case-sensitive comparison with "Lucene"; every other name, including an
                // empty one, takes the DigitalStorage branch.
                if (storageName.Equals("Lucene"))
                {
                    // In this branch the PreProcesado status is saved before the metadata. The
                    // other branch writes the metadata first and the status record last.
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.PreProcesado);
                    accountingDocument.SetMetadata(MetadataEstatus.PreProcesado, true);
                    // The caller's accounting data is attached after the base metadata, in both
                    // branches.
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                }
                else
                {
                    accountingDocument.SetMetadata(MetadataEstatus.PreProcesado, true);
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                    // A new DigitalStorage instance is created for each call; none is kept in a
                    // field.
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // MetadataEstatus.PreProcesado.ToString() passes the enum member name,
                    // "PreProcesado", as the app status text under the CONTABILIDAD app type.
                    ds.SetMetadataAppWOSession(indexName, guidDocument.ToString(), DSLCommon.MetadataAppType.CONTABILIDAD, MetadataEstatus.PreProcesado.ToString());
                    DocumentStatus documentStatus = new DocumentStatus();
                    documentStatus.DocumentGuid = guidDocument;
                    // The enum is cast to int for the stored status; only the guid and the status
                    // are set on this record.
                    documentStatus.Status = (int)MetadataEstatus.PreProcesado;
                    // The literal "Polizas" matches the type name used by the error saves in the
                    // catch, so the success record and the failure record go under the same type.
                    ds.SaveUpdateDocumentStatus(indexName, documentStatus, "Polizas");
                }
            }
            catch (Exception ex)
            {
                // The log text gets the stack trace appended, while the error saved below keeps
                // only ex.Message and a code.
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // The log title here is "IssueAccounting", without the version suffix that the
                // method name has.
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "IssueAccounting", null));
                String errorCode = String.Empty;
                // Unlike IssueCFD, nothing is rethrown. The call ends normally, and the failure
                // shows only in the log and the saved error status.
                if (storageName.Equals("Lucene"))
                {
                    // An ExceptionDSL is stored with its own message and CodeError; any other
                    // exception is stored with its message and the fixed code "12499".
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // The DigitalStorage error save takes the index, the guid as text and the
                        // same "Polizas" type used on success, in that order after the exception.
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError), indexName, guidDocument.ToString(), "Polizas");
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "Polizas");
                    }
                }
            }
        }

        /// <summary>
        /// Método asíncrono para emitir contabilidades Brief
        /// </summary>
        /// <param name="indexName">Nombre del índice de la instancia</param>
        /// <param name="guidCertificate">Identificador del certificado que emite la contabilidad</param>
        /// <param name="guidDocument">Identificador de la contabilidad a emitir</param>
        /// <param name="document">Objeto de la contabilidad</param>
        /// <param name="additionalAccounting">Datos adicionales del documento</param>
        /// <param name="controlTag">Objeto del timbre de control</param>
        /// <param name="password">Contraseña del certificado</param>
        /// <param name="isDemo">TRUE si el timbre es para un cliente en demo de lo contrario emite FALSO</param>
        public void IssueBriefAccounting_1_3(String indexName, Guid guidCertificate, Guid guidDocument, BalanzaSACI_1_3 document
            , ControlTagSaci controlTag, String password, bool isDemo, AdditionalAccounting additionalAccounting)
        {
            // Same flow as IssueAccounting_1_3, but with a BalanzaSACI_1_3 document and "Balanza"
            // as the type for both the status save and the error save.
            String storageName = String.Empty;
            try
            {
                storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);
                // The certificate id is passed so that Issue can sign with the password; the
                // pre-issue counterpart of this method builds the object without it.
                BriefAccounting_1_3 accountingDocument = new BriefAccounting_1_3(indexName, guidCertificate, guidDocument, document, controlTag);
                accountingDocument.Issue(password);
                if (storageName.Equals("Lucene"))
                {
                    // Status first, then base and accounting metadata. If either metadata call
                    // fails, the status already saved stays in place and the catch records an
                    // error for the same document.
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.PreProcesado);
                    accountingDocument.SetMetadata(MetadataEstatus.PreProcesado, true);
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                }
                else
                {
                    accountingDocument.SetMetadata(MetadataEstatus.PreProcesado, true);
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    ds.SetMetadataAppWOSession(indexName, guidDocument.ToString(), DSLCommon.MetadataAppType.CONTABILIDAD, MetadataEstatus.PreProcesado.ToString());
                    DocumentStatus documentStatus = new DocumentStatus();
                    documentStatus.DocumentGuid = guidDocument;
                    documentStatus.Status = (int)MetadataEstatus.PreProcesado;
                    // The type is given as a literal here, not mapped through getSQLDoctoType as
                    // it is in IssueDocument and StampDocument.
                    ds.SaveUpdateDocumentStatus(indexName, documentStatus, "Balanza");
                }
            }
            catch (Exception ex)
            {
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // Log title "IssueBriefAccounting", which lets log readers tell this method's
                // failures from the Polizas ones.
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "IssueBriefAccounting", null));
                String errorCode = String.Empty;
                // If the lookup in the try threw, storageName is still empty at this point and the
                // DigitalStorage path is taken.
                if (storageName.Equals("Lucene"))
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // The ExceptionDSL message and code are copied into a new ExceptionDSL
                        // before saving under "Balanza".
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError), indexName, guidDocument.ToString(), "Balanza");
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        // Non-ExceptionDSL failures are saved with the plain message and "12499",
                        // without the stack trace that the log holds.
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "Balanza");
                    }
                }
            }
        }
        /// <summary>
        /// Método asíncrono para emitir catálogo contabilidad
        /// </summary>
        /// <param name="indexName">Nombre del índice de la instancia</param>
        /// <param name="guidCertificate">Identificador del certificado que emite la contabilidad</param>
        /// <param name="guidDocument">Identificador de la contabilidad a emitir</param>
        /// <param name="document">Objeto de la contabilidad</param>
        /// <param name="additionalAccounting">Datos adicionales del documento</param>
        /// <param name="controlTag">Objeto del timbre de control</param>
        /// <param name="password">Contraseña del certificado</param>
        /// <param name="isDemo">TRUE si el timbre es para un cliente en demo de lo contrario emite FALSO</param>
        public void IssueAccountingCatalog_1_3(String indexName, Guid guidCertificate, Guid guidDocument, CatalogoSACI_1_3 document
            , ControlTagSaci controlTag, String password, bool isDemo, AdditionalAccounting additionalAccounting)
        {
            // Same issue flow for a CatalogoSACI_1_3 document, stored under "CatalogoCuentas" in
            // every DigitalStorage call of this method.
            String storageName = String.Empty;
            try
            {
                storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);
                AccountingCatalog_1_3 accountingDocument = new AccountingCatalog_1_3(indexName, guidCertificate, guidDocument, document, controlTag);
                // Signing runs before the storage branch, so both branches only write results for
                // a document that has already been issued.
                accountingDocument.Issue(password);
                if (storageName.Equals("Lucene"))
                {
                    // With "Lucene" storage, DocumentStatusDS receives the status and the document
                    // object writes its own metadata.
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.PreProcesado);
                    accountingDocument.SetMetadata(MetadataEstatus.PreProcesado, true);
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                }
                else
                {
                    accountingDocument.SetMetadata(MetadataEstatus.PreProcesado, true);
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // App metadata is tagged CONTABILIDAD for the catalog, the same app type used
                    // by the other accounting documents.
                    ds.SetMetadataAppWOSession(indexName, guidDocument.ToString(), DSLCommon.MetadataAppType.CONTABILIDAD, MetadataEstatus.PreProcesado.ToString());
                    DocumentStatus documentStatus = new DocumentStatus();
                    documentStatus.DocumentGuid = guidDocument;
                    documentStatus.Status = (int)MetadataEstatus.PreProcesado;
                    // "CatalogoCuentas" must match the type used in the catch below, so that the
                    // error replaces the record this call would otherwise write.
                    ds.SaveUpdateDocumentStatus(indexName, documentStatus, "CatalogoCuentas");
                }
            }
            catch (Exception ex)
            {
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // The log title repeats the full method name "IssueAccountingCatalog_1_3", unlike
                // the shorter titles used by most other methods.
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "IssueAccountingCatalog_1_3", null));
                String errorCode = String.Empty;
                if (storageName.Equals("Lucene"))
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // Lucene error save: the status is keyed by the document guid and index,
                        // with no type name needed.
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError), indexName, guidDocument.ToString(), "CatalogoCuentas");
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        // Fallback for exceptions that are not ExceptionDSL: plain message, fixed
                        // code "12499", type "CatalogoCuentas".
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "CatalogoCuentas");
                    }
                }
            }
        }

        /// <summary>
        /// Método asíncrono para el preprocesado documento Auxiliar Ctas
        /// </summary>
        /// <param name="indexName">Nombre del índice de la instancia</param>
        /// <param name="guidDocument">Identificador de la contabilidad a emitir</param>
        /// <param name="document">Objeto de la contabilidad</param>
        /// <param name="additionalAccounting">Datos adicionales del documento</param>
        /// <param name="controlTag">Objeto del timbre de control</param>
        public void PreIssueAuxiliarCtas_1_3(String indexName, Guid guidDocument, AuxiliarCtasSACI_1_3 document
            , ControlTagSaci controlTag, AdditionalAccounting additionalAccounting)
        {
            // Pre-issue path: no certificate or password is taken, and the document is left in
            // Capturado instead of PreProcesado.
            String storageName = String.Empty;
            try
            {
                // The storage name is resolved before the document is built; if resolving it
                // throws, the error is saved through DigitalStorage because the name stays empty.
                storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);

                // The constructor without a certificate id matches the PreIssue call below, which
                // needs no password.
                AuxiliarCtas_1_3 auxctasDocument = new AuxiliarCtas_1_3(indexName, guidDocument, document, controlTag);
                // PreIssue runs before any status write. On failure the catch records the error,
                // and Capturado is never saved.
                auxctasDocument.PreIssue();
                if (storageName.Equals("Lucene"))
                {
                    // Capturado status is saved first in the Lucene branch, then the base and
                    // accounting metadata follow.
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.Capturado);
                    auxctasDocument.SetMetadata(MetadataEstatus.Capturado, true);
                    auxctasDocument.SetMetadataAppAccounting(additionalAccounting);
                }
                else
                {
                    auxctasDocument.SetMetadata(MetadataEstatus.Capturado, true);
                    auxctasDocument.SetMetadataAppAccounting(additionalAccounting);
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // The app status text is "Capturado", the enum member name.
                    ds.SetMetadataAppWOSession(indexName, guidDocument.ToString(), DSLCommon.MetadataAppType.CONTABILIDAD, MetadataEstatus.Capturado.ToString());
                    DocumentStatus documentStatus = new DocumentStatus();
                    documentStatus.DocumentGuid = guidDocument;
                    documentStatus.Status = (int)MetadataEstatus.Capturado;
                    // Saved under "AuxiliarCtas", the same type that IssueAuxiliarCtas_1_3 uses
                    // for the signed version of this document.
                    ds.SaveUpdateDocumentStatus(indexName, documentStatus, "AuxiliarCtas");
                }
            }
            catch (Exception ex)
            {
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // Log title "PreIssueAuxiliarCtas".
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "PreIssueAuxiliarCtas", null));
                String errorCode = String.Empty;
                if (storageName.Equals("Lucene"))
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // Lucene path for ExceptionDSL failures: the original message and
                        // CodeError are kept.
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError), indexName, guidDocument.ToString(), "AuxiliarCtas");
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        // Any other failure on DigitalStorage is saved with code "12499" under
                        // "AuxiliarCtas".
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "AuxiliarCtas");
                    }
                }
            }
        }

        /// <summary>
        /// Records a stamping failure without rethrowing. With Lucene storage, an ExceptionDSL is
        /// saved with its own message and code, and any other exception with codeNoExceptionDSL.
        /// With any other storage, only exceptions that are not ExceptionDSL are written, and an
        /// ExceptionDSL leaves storage untouched by this method. documentType defaults to an empty
        /// string and is mapped with getSQLDoctoType.
        /// </summary>
        private static void RecordStampError(Guid guidDocument, Exception ex, string codeNoExceptionDSL, String indexName
            , string documentType = "")
        {
            // The log text is built before the storage lookup, so the failure is logged even if
            // the lookup below throws.
            String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
            eBase += " || " + ex.StackTrace;
            // Logged with the title "StampCFDI" whichever document type was stamped.
            Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                , TraceEventType.Error, "StampCFDI", null));

            // The name is looked up again here and not passed in. There is no try in this method,
            // so a failing lookup leaves the method with nothing saved.
            String storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);

            // Same exact comparison with "Lucene" used throughout this class.
            if (storageName.Equals("Lucene"))
            {
                if (ex is ExceptionDSL)
                {
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                }
                else
                {
                    // A non-ExceptionDSL failure gets the caller's code; StampDocument passes
                    // "12498", where the issue methods use "12499".
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, codeNoExceptionDSL));
                }
            }
            else
            {
                // On the DigitalStorage path only non-ExceptionDSL failures reach the write below.
                if (!(ex is ExceptionDSL))
                {
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // The existing error status is read so that its Status value can be carried
                    // into the new record, while iError and ErrorMessage are replaced.
                    StorageBaseEntities.DocumentStatus dsError = ds.GetDocumentStatusError(indexName, guidDocument.ToString());
                    StorageBaseEntities.DocumentStatus dsErrorSave = new StorageBaseEntities.DocumentStatus();
                    dsErrorSave.DocumentGuid = guidDocument;
                    // The status copied from the stored record is kept as is, so writing this
                    // error does not change the document's status number.
                    dsErrorSave.Status = dsError.Status;
                    // The error code is the caller's code, not a converted one.
                    dsErrorSave.iError = codeNoExceptionDSL;
                    // ErrorMessage stores the full eBase with the stack trace, while the Lucene
                    // branch stores only ex.Message.
                    dsErrorSave.ErrorMessage = eBase;

                    // The document type text from the caller is mapped to a storage type name
                    // here, as IssueDocument and StampDocument do on success.
                    ds.SaveUpdateDocumentStatus(indexName, dsErrorSave, DSLCommon.Add.Type.getSQLDoctoType(documentType));
                }
            }
        }

        /// <summary>
        /// Método para cancelar CFDI
        /// </summary>
        public void CancelCFDIDocument(String indexName, Guid guidCertificate, Guid guidDocument,
            ControlTagSaci controlTag, DocumentParameters cancelParams)
        {
            //Primero proceso de cancelación
            DSLCommon.semaphore.ProviderLock.canProcessExclusive(indexName, DSLCommon.semaphore.ProviderProcess.ACUSE_CANCELACION);
            // The exclusive ACUSE_CANCELACION lock check above and this lookup run before the try.
            // If either throws, nothing is recorded and the semaphore value at the end is not set.
            String storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);
            // The semaphore is checked under ProviderProcess.STAMP with the document guid as text,
            // the same arguments StampDocument uses for that document.
            DSLCommon.semaphore.ProviderSemaphore.canProcessProviderException(indexName, DSLCommon.semaphore.ProviderProcess.STAMP, guidDocument.ToString(), storageName);

            try
            {
                // cancelParams goes to the constructor and again to CancelDocument.
                Documents.Cancelacion cfdiDocument = new Documents.Cancelacion(indexName, guidCertificate, guidDocument, controlTag, cancelParams);
                cfdiDocument.CancelDocument(cancelParams);
            }
            catch (Exception ex)
            {
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "CancelCFDI", null));
                String errorCode = String.Empty;
                // An ExceptionDSL keeps its message and code; any other exception is saved with
                // "12499" under the "Acuse" type or through DocumentStatusDS.
                if (ex is ExceptionDSL)
                {
                    // The converted code is computed in both branches but does not reach the saved
                    // status; only the raw CodeError is stored.
                    errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                    // The storage name read before the try is reused here; it is not looked up
                    // again.
                    if (storageName.Equals("Lucene"))
                    {
                        new DigitalStorage.DocumentStatusDS(guidDocument, indexName).
                            SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        // The separator is removed from CodeError only on this path: "A⌂B" is
                        // saved as "AB", while the Lucene branch keeps the code unchanged.
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError.Replace(separador, "")), indexName, guidDocument.ToString(), "Acuse");
                    }
                }
                else
                {
                    // Failures that are not ExceptionDSL get the fixed code "12499" in both
                    // storage branches.
                    errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                    if (storageName.Equals("Lucene"))
                    {
                        new DigitalStorage.DocumentStatusDS(guidDocument, indexName).
                            SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"));
                    }
                    else
                    {
                        // Saved under "Acuse", with the plain message and no stack trace.
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "Acuse");
                    }
                }
            }
            // Runs after the try/catch whether the cancel succeeded or its error was recorded, and
            // always with null, so the failure text is not passed to the semaphore as it is in
            // StampDocument. If the error save in the catch throws, this line is skipped.
            DSLCommon.semaphore.ProviderSemaphore.setValueProcess(indexName, DSLCommon.semaphore.ProviderProcess.STAMP, guidDocument.ToString(), storageName, null);
        }

        #region Contabilidad electrónica 1.3
        /// <summary>
        /// Pre-issue of Polizas: the document is built without a certificate, PreIssue needs no
        /// password, and the stored status is Capturado.
        /// </summary>
        public void PreIssueAccounting_1_3(String indexName, Guid guidDocument, PolizasSACI_1_3 document
            , ControlTagSaci controlTag, AdditionalAccounting additionalAccounting)
        {
            // Empty until the lookup succeeds, so an early failure falls into the DigitalStorage
            // branch of the catch.
            String storageName = String.Empty;
            try
            {
                storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);
                // Overload without the certificate id, paired with PreIssue below.
                Accounting_1_3 accountingDocument = new Accounting_1_3(indexName, guidDocument, document, controlTag);
                // Any exception from PreIssue skips both branches and goes straight to error
                // recording.
                accountingDocument.PreIssue();
                if (storageName.Equals("Lucene"))
                {
                    // In the Lucene branch Capturado is saved before metadata; in the other branch
                    // the status record is written last.
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.Capturado);
                    accountingDocument.SetMetadata(MetadataEstatus.Capturado, true);
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                }
                else
                {
                    accountingDocument.SetMetadata(MetadataEstatus.Capturado, true);
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // Capturado is the app status text under CONTABILIDAD.
                    ds.SetMetadataAppWOSession(indexName, guidDocument.ToString(), DSLCommon.MetadataAppType.CONTABILIDAD, MetadataEstatus.Capturado.ToString());
                    DocumentStatus documentStatus = new DocumentStatus();
                    documentStatus.DocumentGuid = guidDocument;
                    documentStatus.Status = (int)MetadataEstatus.Capturado;
                    // "Polizas" is the same type used by IssueAccounting_1_3, so pre-issue and
                    // issue write to the same kind of record for this document.
                    ds.SaveUpdateDocumentStatus(indexName, documentStatus, "Polizas");

                }
            }
            catch(Exception ex)
            {
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // Log title "PreIssueAccounting".
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "PreIssueAccounting", null));
                String errorCode = String.Empty;
                if (storageName.Equals("Lucene"))
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // The ExceptionDSL message and CodeError are copied into the stored error
                        // as they are.
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError), indexName, guidDocument.ToString(), "Polizas");
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        // Plain message and "12499" under "Polizas" for failures that are not
                        // ExceptionDSL.
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "Polizas");
                    }
                }
            }
        }

        /// <summary>
        /// Método asíncrono para preprocesado de Balanza
        /// </summary>
        public void PreIssueBriefAccounting_1_3(String indexName, Guid guidDocument, BalanzaSACI_1_3 document
            , ControlTagSaci controlTag, AdditionalAccounting additionalAccounting)
        {
            // Pre-issue of a Balanza document: no certificate or password, ending in Capturado
            // under "Balanza".
            String storageName = String.Empty;
            try
            {
                storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);
                // Built without a certificate id for PreIssue.
                BriefAccounting_1_3 accountingDocument = new BriefAccounting_1_3(indexName, guidDocument, document, controlTag);
                // PreIssue must succeed before any status or metadata is written.
                accountingDocument.PreIssue();
                if (storageName.Equals("Lucene"))
                {
                    // The Lucene branch saves Capturado through DocumentStatusDS, then the
                    // metadata.
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.Capturado);
                    accountingDocument.SetMetadata(MetadataEstatus.Capturado, true);
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                }
                else
                {
                    accountingDocument.SetMetadata(MetadataEstatus.Capturado, true);
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // The DigitalStorage branch writes app metadata, then a status record with
                    // only the guid and Capturado.
                    ds.SetMetadataAppWOSession(indexName, guidDocument.ToString(), DSLCommon.MetadataAppType.CONTABILIDAD, MetadataEstatus.Capturado.ToString());
                    DocumentStatus documentStatus = new DocumentStatus();
                    documentStatus.DocumentGuid = guidDocument;
                    documentStatus.Status = (int)MetadataEstatus.Capturado;
                    // "Balanza" is shared with IssueBriefAccounting_1_3 and with the catch below.
                    ds.SaveUpdateDocumentStatus(indexName, documentStatus, "Balanza");
                }
            }
            catch (Exception ex)
            {
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // Log title "PreIssueBriefAccounting".
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "PreIssueBriefAccounting", null));
                String errorCode = String.Empty;
                if (storageName.Equals("Lucene"))
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // Lucene error path: message and code kept from the ExceptionDSL.
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError), indexName, guidDocument.ToString(), "Balanza");
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        // Fallback code "12499" for other exceptions.
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "Balanza");
                    }
                }
            }
        }

        /// <summary>
        /// Método asíncrono para preprocesado de catálogo
        /// </summary>
        public void PreIssueAccountingCatalog_1_3(String indexName, Guid guidDocument, CatalogoSACI_1_3 document
            , ControlTagSaci controlTag, AdditionalAccounting additionalAccounting)
        {
            // Pre-issue of the account catalog: no certificate or password, with the status left
            // in Capturado under "CatalogoCuentas".
            String storageName = String.Empty;
            try
            {
                storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);
                // Uses the constructor without a certificate, like the other pre-issue methods.
                AccountingCatalog_1_3 accountingDocument = new AccountingCatalog_1_3(indexName, guidDocument, document, controlTag);
                // The catalog is prepared by PreIssue before any write; a failure there leaves
                // only the error record.
                accountingDocument.PreIssue();
                if (storageName.Equals("Lucene"))
                {
                    // Status before metadata on the Lucene path.
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.Capturado);
                    accountingDocument.SetMetadata(MetadataEstatus.Capturado, true);
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                }
                else
                {
                    accountingDocument.SetMetadata(MetadataEstatus.Capturado, true);
                    accountingDocument.SetMetadataAppAccounting(additionalAccounting);
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // Tagged as CONTABILIDAD with the status text "Capturado".
                    ds.SetMetadataAppWOSession(indexName, guidDocument.ToString(), DSLCommon.MetadataAppType.CONTABILIDAD, MetadataEstatus.Capturado.ToString());
                    DocumentStatus documentStatus = new DocumentStatus();
                    documentStatus.DocumentGuid = guidDocument;
                    documentStatus.Status = (int)MetadataEstatus.Capturado;
                    // Stored under the type "CatalogoCuentas", which IssueAccountingCatalog_1_3
                    // also uses.
                    ds.SaveUpdateDocumentStatus(indexName, documentStatus, "CatalogoCuentas");
                }
            }
            catch (Exception ex)
            {
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // Log title "PreIssueAccountingCatalog_1_3", the full method name.
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "PreIssueAccountingCatalog_1_3", null));
                String errorCode = String.Empty;
                if (storageName.Equals("Lucene"))
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // ExceptionDSL failure kept with its own message and code on the Lucene
                        // path.
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError), indexName, guidDocument.ToString(), "CatalogoCuentas");
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        // Other failures get "12499" on the DigitalStorage path.
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "CatalogoCuentas");
                    }
                }
            }
        }

        /// <summary>
        /// Método asíncrono para el preprocesado documento Auxiliar Folios
        /// </summary>
        public void PreIssueAuxiliarFolios_1_3(String indexName, Guid guidDocument, RepAuxFolSACI_1_3 document
            , ControlTagSaci controlTag, AdditionalAccounting additionalAccounting)
        {
            // Pre-issue of Auxiliar Folios: no certificate or password, and Capturado under
            // "AuxiliarFolios".
            String storageName = String.Empty;
            try
            {
                storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);
                // Built without a certificate id from a RepAuxFolSACI_1_3 document.
                AuxiliarFolios_1_3 auxFoliosDocument = new AuxiliarFolios_1_3(indexName, guidDocument, document, controlTag);
                // PreIssue runs first; statuses are written only after it returns.
                auxFoliosDocument.PreIssue();
                if (storageName.Equals("Lucene"))
                {
                    // Lucene branch: Capturado through DocumentStatusDS, then metadata.
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.Capturado);
                    auxFoliosDocument.SetMetadata(MetadataEstatus.Capturado, true);
                    auxFoliosDocument.SetMetadataAppAccounting(additionalAccounting);
                }
                else
                {
                    auxFoliosDocument.SetMetadata(MetadataEstatus.Capturado, true);
                    auxFoliosDocument.SetMetadataAppAccounting(additionalAccounting);
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // App metadata status "Capturado" under CONTABILIDAD.
                    ds.SetMetadataAppWOSession(indexName, guidDocument.ToString(), DSLCommon.MetadataAppType.CONTABILIDAD, MetadataEstatus.Capturado.ToString());
                    DocumentStatus documentStatus = new DocumentStatus();
                    documentStatus.DocumentGuid = guidDocument;
                    documentStatus.Status = (int)MetadataEstatus.Capturado;
                    // "AuxiliarFolios" matches the type in the catch and in
                    // IssueAuxiliarFolios_1_3.
                    ds.SaveUpdateDocumentStatus(indexName, documentStatus, "AuxiliarFolios");
                }
            }
            catch (Exception ex)
            {
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // Log title "PreIssueAuxiliarFolios".
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "PreIssueAuxiliarFolios", null));
                String errorCode = String.Empty;
                if (storageName.Equals("Lucene"))
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // Lucene error path for ExceptionDSL.
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError), indexName, guidDocument.ToString(), "AuxiliarFolios");
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        // DigitalStorage error path with "12499" for other exceptions.
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "AuxiliarFolios");
                    }
                }

            }
        }

        /// <summary>
        /// Método asíncrono para el timbrado AUXILIAR FOLIOS
        /// </summary>
        public void IssueAuxiliarFolios_1_3(String indexName, Guid guidCertificate, Guid guidDocument, RepAuxFolSACI_1_3 document
            , ControlTagSaci controlTag, String password, bool isDemo, AdditionalAccounting additionalAccounting)
        {
            // Signed issue of Auxiliar Folios: certificate and password are used, and the result
            // is PreProcesado under "AuxiliarFolios".
            String storageName = String.Empty;
            try
            {
                storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);
                // The constructor with the certificate id pairs with Issue(password) below.
                AuxiliarFolios_1_3 auxFoliosDocument = new AuxiliarFolios_1_3(indexName, guidCertificate, guidDocument, document, controlTag);
                // Issue must succeed before any status is written; a failure goes to the catch
                // with storageName already resolved.
                auxFoliosDocument.Issue(password);
                if (storageName.Equals("Lucene"))
                {
                    // PreProcesado is saved before metadata on the Lucene path.
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.PreProcesado);
                    auxFoliosDocument.SetMetadata(MetadataEstatus.PreProcesado, true);
                    auxFoliosDocument.SetMetadataAppAccounting(additionalAccounting);
                }
                else
                {
                    auxFoliosDocument.SetMetadata(MetadataEstatus.PreProcesado, true);
                    auxFoliosDocument.SetMetadataAppAccounting(additionalAccounting);
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // App metadata status text "PreProcesado".
                    ds.SetMetadataAppWOSession(indexName, guidDocument.ToString(), DSLCommon.MetadataAppType.CONTABILIDAD, MetadataEstatus.PreProcesado.ToString());
                    DocumentStatus documentStatus = new DocumentStatus();
                    documentStatus.DocumentGuid = guidDocument;
                    documentStatus.Status = (int)MetadataEstatus.PreProcesado;
                    // Saved under "AuxiliarFolios", which replaces the Capturado record written by
                    // the pre-issue method for the same type.
                    ds.SaveUpdateDocumentStatus(indexName, documentStatus, "AuxiliarFolios");
                }
            }
            catch (Exception ex)
            {
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // Log title "IssueAuxiliarFolios_1_3".
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "IssueAuxiliarFolios_1_3", null));
                String errorCode = String.Empty;
                if (storageName.Equals("Lucene"))
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // Lucene path: message and code of the ExceptionDSL kept.
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError), indexName, guidDocument.ToString(), "AuxiliarFolios");
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        // DigitalStorage path: "12499" with the plain message.
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "AuxiliarFolios");
                    }
                }
            }
        }

        /// <summary>
        /// Método asíncrono para el timbrado AUXILIAR CTAS
        /// </summary>
        public void IssueAuxiliarCtas_1_3(String indexName, Guid guidCertificate, Guid guidDocument, AuxiliarCtasSACI_1_3 document
            , ControlTagSaci controlTag, String password, bool isDemo, AdditionalAccounting additionalAccounting)
        {
            // Signed issue of Auxiliar Ctas: certificate and password are used, and the result is
            // PreProcesado under "AuxiliarCtas".
            String storageName = String.Empty;
            try
            {
                storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);

                // Built with the certificate id for signing.
                AuxiliarCtas_1_3 auxctasDocument = new AuxiliarCtas_1_3(indexName, guidCertificate, guidDocument, document, controlTag);
                // Signing comes before every write, so a signing failure leaves only the error
                // record.
                auxctasDocument.Issue(password);
                if (storageName.Equals("Lucene"))
                {
                    // Lucene path: status first, then metadata.
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.PreProcesado);
                    auxctasDocument.SetMetadata(MetadataEstatus.PreProcesado, true);
                    auxctasDocument.SetMetadataAppAccounting(additionalAccounting);
                }
                else
                {
                    auxctasDocument.SetMetadata(MetadataEstatus.PreProcesado, true);
                    auxctasDocument.SetMetadataAppAccounting(additionalAccounting);
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // App metadata status "PreProcesado" under CONTABILIDAD.
                    ds.SetMetadataAppWOSession(indexName, guidDocument.ToString(), DSLCommon.MetadataAppType.CONTABILIDAD, MetadataEstatus.PreProcesado.ToString());
                    DocumentStatus documentStatus = new DocumentStatus();
                    documentStatus.DocumentGuid = guidDocument;
                    documentStatus.Status = (int)MetadataEstatus.PreProcesado;
                    // "AuxiliarCtas" is shared with PreIssueAuxiliarCtas_1_3 and with the catch
                    // below.
                    ds.SaveUpdateDocumentStatus(indexName, documentStatus, "AuxiliarCtas");
                }
            }
            catch (Exception ex)
            {
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // Log title "IssueAuxiliarCtas_1_3".
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "IssueAuxiliarCtas_1_3", null));
                String errorCode = String.Empty;
                if (storageName.Equals("Lucene"))
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // ExceptionDSL failure saved with its own code on the Lucene path.
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError), indexName, guidDocument.ToString(), "AuxiliarCtas");
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        // Other failures saved with "12499" on the DigitalStorage path.
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "AuxiliarCtas");
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Método asíncrono para emitir documento digital
        /// </summary>
        /// <param name="indexName">Nombre del índice de la instancia</param>
        /// <param name="guidCertificate">Identificador del certificado que emite la contabilidad</param>
        /// <param name="guidDocument">Identificador de la contabilidad a emitir</param>
        /// <param name="document">Objeto de la contabilidad</param>
        /// <param name="additionalAccounting">Datos adicionales del documento</param>
        /// <param name="controlTag">Objeto del timbre de control</param>
        /// <param name="password">Contraseña del certificado</param>
        /// <param name="isDemo">TRUE si el timbre es para un cliente en demo de lo contrario emite FALSO</param>
        public void IssueDoctoDigital_1_0(String indexName, Guid guidCertificate, Guid guidDocument, DSLCommon.CFDI.DoctoDigital_1_0
            document, ControlTagSaci controlTag, String password, bool isDemo, AdditionalAccounting additionalAccounting)
        {
            // Empty until resolved, so a failed lookup sends the error save to DigitalStorage
            // under "DPIVA".
            String storageName = String.Empty;
            try
            {
                // The additional values are built locally; only the emission time is set on them.
                AdditionalDoctoDigital additionalValues = new AdditionalDoctoDigital();
                // Local time with seconds and no offset; the 'T' in the pattern is copied as a
                // literal separator between date and time.
                additionalValues.EmisionDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

                // The lookup comes after the emission time is taken, so the time reflects when the
                // call started, not when signing finished.
                storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);
                Documents.DoctoDigital_1_0 doctoDigital = new Documents.DoctoDigital_1_0(indexName, guidCertificate, guidDocument, document, controlTag);
                // Signing must succeed before the status and metadata writes.
                doctoDigital.Issue(password);
                if (storageName.Equals("Lucene"))
                {
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.PreProcesado);
                    // The metadata type is DPIVA here, where the accounting methods call
                    // SetMetadata without a type.
                    doctoDigital.SetMetadata(MetadataEstatus.PreProcesado, MetadataType.DPIVA, true);
                    // The document's additional values, with the emission time, are attached after
                    // the base metadata.
                    doctoDigital.SetMetadataAppDoctoDigital(additionalValues);
                }
                else
                {
                    // The non-Lucene branch writes the same metadata and additional values before
                    // the app metadata below.
                    doctoDigital.SetMetadata(MetadataEstatus.PreProcesado, MetadataType.DPIVA, true);
                    doctoDigital.SetMetadataAppDoctoDigital(additionalValues);
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    // App metadata is tagged CONTABILIDAD with "PreProcesado", even though the
                    // document type elsewhere in this method is DPIVA.
                    ds.SetMetadataAppWOSession(indexName, guidDocument.ToString(), DSLCommon.MetadataAppType.CONTABILIDAD, MetadataEstatus.PreProcesado.ToString());
                }
            }
            catch (Exception ex)
            {
                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "IssueDoctoDigital_1_0", null));
                String errorCode = String.Empty;
                if (storageName.Equals("Lucene"))
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // Lucene error path: ExceptionDSL message and code kept.
                        new DocumentStatusDS(guidDocument, indexName).
                            SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DocumentStatusDS(guidDocument, indexName).
                            SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"));
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // DigitalStorage error saves use the type "DPIVA".
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError), indexName, guidDocument.ToString(), "DPIVA");
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        // Other failures are saved with "12499" under "DPIVA".
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"), indexName, guidDocument.ToString(), "DPIVA");
                    }
                }
            }
        }

        ///Timbrar documentos donde guardar metadatas solo en app (Facturas, Pedidos, Traspasos, Remisiones, PedidosVenta, PedidosTraspasos)
        public void IssueDocument(DocumentParameters stampDocumentParameters, ref DSLCommon.DocumentResult result)
        {
            // The id is parsed before the try. A value the Guid constructor cannot parse throws to
            // the caller, and nothing is recorded or added to result.
            Guid guidDocument = new Guid(stampDocumentParameters.GetParameterValue("document", "id"));
            // Index name read from the "session" section of the parameter set.
            String indexName = stampDocumentParameters.GetParameterValue(STR_SESSION, "indexname");
            String controlApp = String.Empty;

            try
            {
                // The document object receives the whole parameter set, so the id, type and index
                // read here come from the same source.
                DoctoBase doctoB = new DoctoBase(stampDocumentParameters);
                // Issue needs no password argument here, unlike the typed issue methods.
                doctoB.Issue();

                // The storage name is looked up inline, and again in the catch. If the lookup
                // throws inside the try, the second lookup in the catch runs outside any try.
                if (StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false).Equals("Lucene"))
                {
                    new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatus(MetadataEstatus.PreProcesado);
                    // Lucene path: PreProcesado status, then base metadata, then the additional
                    // metadata.
                    doctoB.SetMetadata(MetadataEstatus.PreProcesado, true);
                    doctoB.SetAdditionalMetadata();
                }
                else
                {
                    // The DigitalStorage path calls only SetAdditionalMetadata before writing the
                    // status record.
                    doctoB.SetAdditionalMetadata();
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    DocumentStatus documentStatus = new DocumentStatus();
                    documentStatus.DocumentGuid = guidDocument;
                    documentStatus.Status = (int)MetadataEstatus.PreProcesado;
                    // The "type" parameter of the document is mapped by getSQLDoctoType to the
                    // storage type name.
                    ds.SaveUpdateDocumentStatus(indexName, documentStatus, DSLCommon.Add.Type.getSQLDoctoType(stampDocumentParameters.GetParameterValue("document", "type")));
                }
            }
            catch (Exception ex)
            {

                String eBase = DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                eBase += " || " + ex.StackTrace;
                // Log title "IssueCFDI".
                Logger.Write(new LogEntry(eBase, "ExceptionHandling", 1, 1
                    , TraceEventType.Error, "IssueCFDI", null));
                String errorCode = String.Empty;
                if (StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false).Equals("Lucene"))
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // Lucene error path for ExceptionDSL, keyed by guid and index.
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError));
                        // The failure reaches the caller only through result: an entry under
                        // "validation" with the key "error" and the message.
                        result.AddResult("validation", "error", ex.Message);
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        // Other failures are saved with "12499"; result gets the same kind of
                        // entry.
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentStatusError(new ExceptionDSL(ex.Message, "12499"));
                        result.AddResult("validation", "error", ex.Message);
                    }
                }
                else
                {
                    if (ex is ExceptionDSL)
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert(((ExceptionDSL)ex).CodeError).AdminPAQCode;
                        // The error is saved under the type mapped from the "type" parameter, the
                        // same mapping used on success.
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(
                            new DSLCommon.ExceptionDSL(((ExceptionDSL)ex).Message, ((ExceptionDSL)ex).CodeError),
                            indexName, guidDocument.ToString(),
                            DSLCommon.Add.Type.getSQLDoctoType(stampDocumentParameters.GetParameterValue("document", "type")));
                        // Every catch branch adds exactly one entry to result, so one failed call
                        // adds one "validation" error.
                        result.AddResult("validation", "error", ex.Message);
                    }
                    else
                    {
                        errorCode = DSLErrorHandler.DSLErrorConvert("12499").AdminPAQCode;
                        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatusError(new DSLCommon.ExceptionDSL(ex.Message, "12499"),
                            indexName, guidDocument.ToString(),
                            DSLCommon.Add.Type.getSQLDoctoType(stampDocumentParameters.GetParameterValue("document", "type")));
                        // The message added to result is ex.Message, without the stack trace that
                        // the log holds.
                        result.AddResult("validation", "error", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Stamps a document described by the parameter set and moves it to Procesado. The provider
        /// semaphore is checked before the try block, so if that check throws, the exception
        /// reaches the caller and no error status or semaphore value is written for the document.
        /// Every path that gets past the check writes a semaphore value for the document before it
        /// leaves, unless recording the error itself throws.
        /// </summary>
        public void StampDocument(DSLCommon.DocumentParameters stampDocumentParameters)
        {
            // Index name and document id are both read from the parameter set before any semaphore
            // call.
            String indexName = stampDocumentParameters.GetParameterValue(STR_SESSION, "indexname");
            // An id that the Guid constructor cannot parse throws here, before the semaphore check
            // and the try.
            Guid guidDocument = new Guid(stampDocumentParameters.GetParameterValue("document", "id"));

            String storageName = StorageTypeList.getActualStorageName(indexName, STR_COMPANY, false);
            // The storage name is read before stamping; the success path and the semaphore calls use this value,
            // while an error is recorded by RecordStampError, which looks the name up again.
            DSLCommon.semaphore.ProviderSemaphore.canProcessProviderException(indexName, DSLCommon.semaphore.ProviderProcess.STAMP, guidDocument.ToString(), storageName);
            // doc is assigned only after its constructor succeeds. The first catch returns, so the
            // second block runs only with a built document.
            DoctoBase doc = null;
            try
            {
                // The exclusive lock is taken inside the try block, so a refusal is recorded like a failed
                // stamp rather than escaping to the caller.
                DSLCommon.semaphore.ProviderLock.canProcessExclusive(indexName, DSLCommon.semaphore.ProviderProcess.STAMP);
                // The document object is built from the full parameter set after the exclusive
                // lock check passes.
                doc = new DoctoBase(stampDocumentParameters);
                // The stamp result is written by the second block below, so a failure in that
                // block is handled separately from a stamp failure.
                doc.Stamp();
            }
            catch (Exception ex)
            {
                // Non-ExceptionDSL stamp failures are recorded with "12498", and the document type
                // string picks the storage type.
                RecordStampError(guidDocument, ex, "12498", indexName, stampDocumentParameters.GetParameterValue("document", "type"));
                // The failure text becomes the semaphore value for this document, in contrast to
                // the null written after success.
                DSLCommon.semaphore.ProviderSemaphore.setValueProcess(indexName, DSLCommon.semaphore.ProviderProcess.STAMP, guidDocument.ToString(), storageName, ex.Message);
                return;
            }
            try
            {
                if (doc != null)
                {
                    // The storage name read before stamping picks the branch.
                    if (storageName.Equals("Lucene"))
                    {
                        // This call is SaveUpdateDocumentOnlyStatus, not the
                        // SaveUpdateDocumentStatus used by the issue methods; the status set is
                        // Procesado.
                        new DocumentStatusDS(guidDocument, indexName).SaveUpdateDocumentOnlyStatus(MetadataEstatus.Procesado);
                        // Procesado metadata is written after the status on the Lucene path.
                        doc.SetMetadata(MetadataEstatus.Procesado, true);
                    }
                    else
                    {
                        // Stamp-specific additional metadata is written before the Procesado
                        // status record on the DigitalStorage path.
                        doc.SetAdditionalMetadataToStamp();
                        DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                        DocumentStatus documentStatus = new DocumentStatus();
                        documentStatus.DocumentGuid = guidDocument;
                        documentStatus.Status = (int)MetadataEstatus.Procesado;
                        // The status record goes under the type mapped from the "type" parameter,
                        // the same one RecordStampError uses for this document.
                        ds.SaveUpdateDocumentStatus(indexName, documentStatus, DSLCommon.Add.Type.getSQLDoctoType(stampDocumentParameters.GetParameterValue("document", "type")));
                    }
                }
            }
            catch (Exception ex)
            {
                // In this catch the semaphore is set before the error is recorded, which is the
                // reverse of the first catch. As there, the early return keeps the message.
                DSLCommon.semaphore.ProviderSemaphore.setValueProcess(indexName, DSLCommon.semaphore.ProviderProcess.STAMP, guidDocument.ToString(), storageName, ex.Message);
                // Recorded with "12498", as for a stamp failure, so a failure while saving the
                // result looks the same in storage as a failed stamp.
                RecordStampError(guidDocument, ex, "12498", indexName, stampDocumentParameters.GetParameterValue("document", "type"));
                return;
            }
            // This reset runs only when the stamp and its status were both saved.
            DSLCommon.semaphore.ProviderSemaphore.setValueProcess(indexName, DSLCommon.semaphore.ProviderProcess.STAMP, guidDocument.ToString(), storageName, null);
        }

        #region "Delegates"
        /// <summary>
        /// Delegado para ejecutar el método IssueCFD de manera asíncrona
        /// </summary>
        public delegate void AsyncIssueCFD(String indexName, Guid guidCertificate, Guid guidDocument, DSLCommon.CFD.Comprobante document
            , ControlTagSaci controlTag, String password);

        /// <summary>
        /// Delegado para emitir un CFDI de manera asíncrona
        /// </summary>
        public delegate void AsyncIssueCFDI(String indexName, Guid guidCertificate, Guid guidDocument, DSLCommon.CFDI.Comprobante document, ControlTagSaci controlTag, String password, bool isDemo,
            AdditionalNominas value);

        /// <summary>
        /// Delegado para ejecutar el método CancelCFDIDocument de manera asíncrona
        /// </summary>
        public delegate void AsyncCancelCFDIDocument(String indexName, Guid guidCertificate, Guid guidDocument,
            ControlTagSaci controlTag, DocumentParameters cancelParams);

        /// <summary>
        /// Unlike AsyncIssueCFDI, this signature has no certificate id, password or additional
        /// data; a method wrapped by it must have exactly this parameter list.
        /// </summary>
        public delegate void AsyncStampCFDI(String indexName, Guid guidDocument, DSLCommon.CFDI.Comprobante document,
            ControlTagSaci controlTag, bool isDemo);

        /// <summary>
        /// Same shape as AsyncStampCFDI, with a Retenciones document in place of the CFDI
        /// comprobante.
        /// </summary>
        public delegate void AsyncStampRetenciones(String indexName, Guid guidDocument, Retenciones document,
            ControlTagSaci controlTag, bool isDemo);
        #endregion
    }
}
