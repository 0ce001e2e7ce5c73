using System;
using DigitalStorage.Context;
using DSLCommon;
using SaciEntities.Sessions.Etc;

namespace CFDStamp.DoctoDigital
{
    /// <summary>
    /// Extra parameters a client may send with a digital document.
    /// </summary>
    public enum ExtraParams
    {
        Priority
    }

    /// <summary>
    /// A digital document for the PSRDD: pre-issued, issued with the taxpayer's certificate and
    /// stamped. Documents.DoctoDigital_1_0 is the one kind.
    /// </summary>
    public interface DoctoDigitalBase
    {
        void PreIssue();

        void Issue(Guid certificateGuid, string password);

        void Stamp();

        string SerializeXmlObject();
    }

    public static class DoctoDigitalFactory
    {
        /// <summary>
        /// The document of that type read from the uploaded XML content, in the company's index.
        /// The certificate comes with Issue; no time zone offset is applied (none is given here).
        /// </summary>
        public static DoctoDigitalBase CreateDoctoDigital(Guid companyGuid, MetadataType documentType, Guid documentGuid, string content, SaciEntities.Sessions.Type sessionType, string rfc)
        {
            switch (documentType)
            {
                case MetadataType.DPIVA:
                    ControlTagSaci controlTag = new ControlTagSaci { GuidDSL = companyGuid.ToString(), Rfc = rfc, timeZone = new SaciEntities.Etc.TimeZone() };
                    return new Documents.DoctoDigital_1_0(companyGuid.ToString(), Guid.Empty, documentGuid,
                        Serializer.DeserializeObject<DSLCommon.CFDI.DoctoDigital_1_0>(content), controlTag);
                default:
                    throw new ExceptionDSL("Tipo de documento digital no soportado: " + documentType, "12499");
            }
        }
    }

    public static class DoctoDigitalUtils
    {
        /// <summary>All-zero operation number of a demo stamp (as the demo TFD's UUID in ComprobanteXML).</summary>
        private const string DemoOperationNumber = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// In demo mode, instead of the PSRDD's acknowledgement, the document gets the all-zero
        /// operation number as its SAT-side record and is not queued.
        /// </summary>
        public static void StampDemoDocument(Guid companyGuid, Guid documentGuid, DoctoDigitalBase document)
        {
            string indexName = companyGuid.ToString();
            if (DigitalStorage.StorageTypeList.getActualStorageName(indexName, "company", false).Equals("Lucene"))
            {
                ((DigitalStorage.MetadataDocument)document).SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.DocumentoSat, ValueProperty = DemoOperationNumber });
            }
            else
            {
                new DigitalStorage.DigitalStorage().SetMetadataAppWOSession(indexName, documentGuid.ToString(), MetadataAppType.DocumentoSat, DemoOperationNumber);
            }
        }
    }

    /// <summary>
    /// Document statuses in the company's store.
    /// </summary>
    public static class DigitalStorageInterface
    {
        public static void SaveUpdateDocumentStatus(Guid documentGuid, string indexName, MetadataEstatus status)
        {
            new DigitalStorage.DocumentStatusDS(documentGuid, indexName).SaveUpdateDocumentStatus(status);
        }

        public static DocumentStatus GetDocumentStatus(Guid documentGuid, string indexName)
        {
            return new DigitalStorage.DocumentStatusDS(documentGuid, indexName).GetDocumentStatus();
        }
    }

    public static class PSRDDInterface
    {
        /// <summary>
        /// Hash of the serialized document carried by its queue row, computed as the store's
        /// "hash" field of a document, so the two compare.
        /// </summary>
        public static string GetHash(string xml)
        {
            return Util.GetHashCodeFromString(xml);
        }
    }

    /// <summary>
    /// The worker that sends the queued digital documents to the PSRDD.
    /// </summary>
    public static class ProcessDocumentsWorkerMonitor
    {
        /// <summary>
        /// Logs that a client session asked to be related to the worker. How the worker talks to
        /// the PSRDD is not part of this code.
        /// </summary>
        public static void RelateSessionWorker()
        {
            DSLErrorHandler.WriteAppLog("Sesion relacionada con el worker de documentos digitales", "RelateSessionWorker");
        }
    }
}
