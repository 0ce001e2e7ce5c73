/*
 * WCF contract of the stamping service. It issues a Comprobante with a certificate and password,
 * and reads a stored document's seal, original string, timbre and validation result. It loads
 * documents into storage, either directly or through queues, queries document fields over a date
 * period, and validates received comprobantes sent as Base64 XML. Most operations take a
 * guidSession first. SetDocumentsMetadataStreaming, the three reception validations,
 * getStatusMetadataInfo, startDownloadList and the two *_out operations do not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using DigitalStorage;
using DSLCommon;
using SaciBus;

namespace CFDStamp
{
    /// <summary>
    /// Contract of StampService. SetDocuments and SetDocumentsMetadataStreaming hand their work to
    /// the queues of the same names, whose workers are the matching *_worker methods.
    /// </summary>
    [ServiceContract]
    public interface IStampService
    {
        [OperationContract]
        string Issue(string guidSession, string guidCertificate, string password, string guidDocument, DSLCommon.CFD.Comprobante comprobante);

        [OperationContract]
        DateTime GetCurrenPactDateTime(string guidSession);

        [OperationContract]
        string GetSello(string guidSession, string guidDocument);

        [OperationContract]
        string GetOriginalString(string guidSession, string guidDocument, MetadataType documentType);

        [OperationContract]
        DSLCommon.CFDI.TimbreFiscalDigital GetTimbre(string guidSession, string guidDocument);

        [OperationContract]
        Implement.Validation.ValidationDocument GetValidationDocument(string guidSession, string guidDocument);

        [OperationContract]
        bool HasValidationDocument(string guidSession, string guidDocument);

        [OperationContract]
        Implement.InformationList getStatusMetadataInfo(string NameList);

        [OperationContract]
        void startDownloadList(string NameList);

        [OperationContract]
        void LockCertificate(string guidSession, string guidCertificate, bool lockDocument);

        [OperationContract]
        [SaciQueue("CFDStamp.dll", "CFDStamp.StampService", "SetDocuments", "SetDocuments_worker")]
        string SetDocuments(string guidSession, string objectPath);

        /// <summary>
        /// Same inputs as SetDocuments, but without a SaciQueue attribute, so the call is not
        /// routed through a queue.
        /// </summary>
        [OperationContract]
        string SetDocumentsIssued(string guidSession, string objectPath);

        /// <summary>
        /// isIssued travels as an int; FileUploadProvider passes it to ValidateReception, where 1
        /// checks the session's RFC as the issuer instead of the receiver.
        /// </summary>
        [OperationContract]
        string SetDocuments_web(string guidSession, string objectPath, int isIssued, MetadataChargingProcess metaData);

        /// <summary>
        /// The status travels as a string here, while FileUploadProvider keeps it as a
        /// MetadataEstatus.
        /// </summary>
        [OperationContract]
        string SetDocumentsWithStatus(string guidSession, string objectPath, string metadataStatus);

        [OperationContract]
        Implement.Validation.ValidationDocument[] SetDocument_XML(string guidSession, UploadDocument document);

        /// <summary>
        /// Like SetDocument_XML, plus the charging-process data of the load: Responsable, Proceso,
        /// Referencia and Observaciones.
        /// </summary>
        [OperationContract]
        Implement.Validation.ValidationDocument[] SetDocument_XML_SetMetadataChargingProcess(string guidSession, UploadDocument document, MetadataChargingProcess metaData);

        /// <summary>
        /// Answers the ValidationDocument list for one guid, the same item type that
        /// SetDocument_XML returns as an array.
        /// </summary>
        [OperationContract]
        List<Implement.Validation.ValidationDocument> SetDocuments_out(string guid);

        [OperationContract]
        List<Implement.Validation.ValidationDocument> SetDocumentsMetadataStreaming_out(string guid);

        /// <summary>
        /// Takes both the session and a queue guid, unlike the *_out operations, which take a
        /// single guid.
        /// </summary>
        [OperationContract]
        Utilities.QueueProgress GetProgressSetDocuments(string guidSession, string guidQueue);

        [OperationContract]
        List<MetadataField> GetDocFieldsUniqueInPeriod(string guidSession, string[] fieldList, string rfc, string fromDate, string toDate);

        /// <summary>
        /// Takes one field name and a document range, where GetDocFieldsUniqueInPeriod takes a list
        /// of fields and no range; both take the dates as strings.
        /// </summary>
        [OperationContract]
        List<string> GetDocFieldsInPeriod(string guidSession, string fieldName, string rfc, string fromDate, string toDate, int fromDoc, int toDoc);

        [OperationContract]
        List<string> DocumentsExist(string guidSession, List<string> uuidList);

        [OperationContract]
        [SaciQueue("CFDStamp.dll", "CFDStamp.StampService", "SetDocumentsMetadataStreaming", "SetDocumentsMetadataStreaming_worker")]
        string SetDocumentsMetadataStreaming(Stream stream);

        [OperationContract]
        bool ValidateCertificatePassword(string guidSession, string guidCertificate, string password, string rfc);

        /// <summary>
        /// The three reception checks share the same inputs: the comprobante as Base64 XML and an
        /// RFC.
        /// </summary>
        [OperationContract]
        Implement.Validation.ValidationResult ValidateReceptionComprobante(string XmlComprobanteBase64, string RFC);

        [OperationContract]
        Implement.Validation.ValidationResult ValidateReceptionComprobanteIssued(string XmlComprobanteBase64, string RFC);

        [OperationContract]
        Implement.Validation.ValidationResult ValidateReceptionComprobanteWithoutValidation(string XmlComprobanteBase64, string RFC);
    }
}
