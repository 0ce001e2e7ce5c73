/*
 * Declares the document-style WCF contract of the stamping service: stamping and cancellation
 * through XML strings, typed accounting stamping, digital-document upload, queue and status calls,
 * timbre and original-string lookups, and helpers. Each exposed operation carries an
 * AuthorizePermissions attribute that names one permission: read, execute, update or delete.
 * Because the contract uses XmlSerializerFormat, every parameter and return type must be
 * serializable by XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml.Serialization;
using SaciBus;
using System.Xml.Schema;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using CFDStamp.Implement;
using CFDStamp.Implement.Validation;
using DSLCommon;
using DSLCommon.CFDI;
using SecurityManager;


namespace CFDStamp
{    
    /// <summary>
    /// XmlSerializerFormat makes WCF use XmlSerializer instead of DataContractSerializer, so the
    /// XML attributes on the parameter types govern message shape.
    /// </summary>
    [ServiceContract]
    [XmlSerializerFormat(Style = OperationFormatStyle.Document)]
    public interface IStampServiceDocStyle
    {   
        /// <summary>
        /// StampDocument takes all its input as one XML string and carries three SaciQueue
        /// attributes, each naming this assembly and type with a distinct queue and worker pair for
        /// Nominas, Comercial and Retenciones.
        /// </summary>
        [OperationContract]
        [SaciQueue("CFDStamp.dll", "CFDStamp.StampServiceDocStyle", "StampDocument_Nominas", "StampDocument_worker_Nominas")]
        [SaciQueue("CFDStamp.dll", "CFDStamp.StampServiceDocStyle", "StampDocument_Comercial", "StampDocument_worker_Comercial")]
        [SaciQueue("CFDStamp.dll", "CFDStamp.StampServiceDocStyle", "StampDocument_Retenciones", "StampDocument_worker_Retenciones")]
        [AuthorizePermissions(new string[] { "execute" })]
        string StampDocument(string xmlParams);

        /// <summary>
        /// Same string-in, string-out shape as StampDocument, but it needs only the read
        /// permission.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "read" })]
        string GetTimbreItems(string xmlParams);

        /// <summary>
        /// The five accounting operations share one signature: session, certificate and document
        /// GUIDs, the certificate password, a _1_3 payload type, a demo flag, additional data and a
        /// final status; only the payload type differs.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        string StampingAccounting_1_3(string guidSession, string guidCertificate, string password, string guidDocument, PolizasSACI_1_3 comprobanteSACI, bool isDemo, AdditionalAccounting additionalAccounting, MetadataEstatus finalStatus);

        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        string StampingBriefAccounting_1_3(string guidSession, string guidCertificate, string password, string guidDocument, BalanzaSACI_1_3 comprobanteSACI, bool isDemo, AdditionalAccounting additionalAccounting, MetadataEstatus finalStatus);

        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        string StampingAccountingCatalog_1_3(string guidSession, string guidCertificate, string password, string guidDocument, CatalogoSACI_1_3 comprobanteSACI, bool isDemo, AdditionalAccounting additionalAccounting, MetadataEstatus finalStatus);

        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        string StampingAuxiliarCtas_1_3(string guidSession, string guidCertificate, string password, string guidDocument, AuxiliarCtasSACI_1_3 comprobanteSACI, bool isDemo, AdditionalAccounting additionalAccounting, MetadataEstatus finalStatus);

        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        string StampingAuxiliarFolios_1_3(string guidSession, string guidCertificate, string password, string guidDocument, RepAuxFolSACI_1_3 comprobanteSACI, bool isDemo, AdditionalAccounting additionalAccounting, MetadataEstatus finalStatus);

        /// <summary>
        /// Takes a raw Stream instead of serialized parameters and returns a string.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        string SendDoctoDigitalStream(Stream stream);

        /// <summary>
        /// Unlike the accounting operations, it names the content by a file-stream GUID and adds a
        /// MetadataType for the document kind.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        string StampingDoctoDigital_1_0(string guidSession, string guidCertificate, string password, string guidDocument, string guidFileStream, bool isDemo, AdditionalAccounting additionalAccounting, MetadataType documentType, MetadataEstatus finalStatus);

        /// <summary>
        /// Both clock operations need only the session GUID and return a DateTime; the second is
        /// the Retenciones variant.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "read" })]
        DateTime GetCurrenPactDateTime(string guidSession);

        [OperationContract]
        [AuthorizePermissions(new string[] { "read" })]
        DateTime GetCurrenPactDateTimeRetenciones(string guidSession);

        /// <summary>
        /// Returns the TimbreFiscalDigital object itself rather than a string, so its XmlSerializer
        /// mapping defines the response.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "read" })]
        TimbreFiscalDigital GetTimbre(string guidSession, string guidDocument);

        /// <summary>
        /// Relates the calling session to the worker that sends queued digital documents to the PSRDD.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        void RelateSessionWorker();

        /// <summary>
        /// Takes the document type along with the document GUID, and requires execute rather than
        /// read even though it only returns a string.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        string GetOriginalString(string guidSession, string guidDocument, MetadataType documentType);

        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        bool ValidateCertificatePassword(string guidSession, string guidCertificate, string password, string rfc);

        /// <summary>
        /// Broader digital-document call: it passes the caller RFC explicitly, adds app comment,
        /// app key and file name, and takes extraData as a jagged array, which XmlSerializer
        /// handles where a multidimensional array would fail.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        string StampingDoctoDigital(string sessionGuid, string rfc, string certificateGuid, string password, string documentGuid, string fileStreamGuid, bool isDemo, MetadataType documentType, MetadataEstatus finalStatus, string appComment, string appKey, string fileName, string[][] extraData);

        /// <summary>
        /// Removes the given digital documents from the PSRDD queue; returns one result per document GUID given.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "delete" })]
        List<DoctoDigitalStatusRemove> RemoveDocQueue(string sessionGuid, string[] guidsDoctos);

        /// <summary>
        /// Takes a list of parameter objects for one RFC and returns a list of status results.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "read" })]
        List<DoctoDigitalStatusResult> GetDoctoDigitalStatusList(string sessionGuid, string rfc, List<DoctoDigitalStatusParameters> parametersList);

        /// <summary>
        /// Has no OperationContract attribute, so WCF does not expose it to clients; implementers
        /// must still provide it, and it can only be called in-process.
        /// </summary>
        DoctoDigitalStatusResult GetDoctoDigitalStatus(string sessionGuid, string rfc, DoctoDigitalStatusParameters parameters);

        /// <summary>
        /// As with StampDocument, the whole cancellation request travels as a single string.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        string CancelStampingDocument(string CancelDocumentParams);

        /// <summary>
        /// Parameter order differs from the rest of the contract: the session GUID comes last,
        /// after the RFC and Folio.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "read" })]
        ResultadoConsultaFolio SeguimientoCancelacionRetencion(string rfc, string Folio, string guidSession);

        /// <summary>
        /// Returns a ValidationDocument array instead of a string, and takes the upload together
        /// with its charging-process metadata.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "execute" })]
        ValidationDocument[] SetDocument_XML_SetMetadataChargingProcess(string guidSession, UploadDocument document, MetadataChargingProcess metaData);

        /// <summary>
        /// Sets an attribute (name and value) on the node of a stored document selected by an XPath.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "update" })]
        bool updateXML(string xpath, string attributeValue, string attributeName, string docguid, string guidSession);

        /// <summary>
        /// Takes the document and the requested service as two strings and needs only the read
        /// permission.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "read" })]
        string AdditionalServices(string documentParams, string requestServiceParams);

        /// <summary>
        /// Takes only a URL and no session GUID.
        /// </summary>
        [OperationContract]
        [AuthorizePermissions(new string[] { "read" })]
        string GetUrlCaptcha(string urlRequest);
    }
}
