using System;
using DigitalStorage.Context;
using DSLCommon;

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
    /// stamped.
    /// </summary>
    public abstract class DoctoDigitalBase
    {
        public abstract void PreIssue();

        public abstract void Issue(Guid certificateGuid, string password);

        public abstract void Stamp();

        public abstract string SerializeXmlObject();
    }

    public static class DoctoDigitalFactory
    {
        public static DoctoDigitalBase CreateDoctoDigital(Guid companyGuid, MetadataType documentType, Guid documentGuid, string content, SaciEntities.Sessions.Type sessionType, string rfc)
        {
            throw new NotImplementedException();
        }
    }

    public static class DoctoDigitalUtils
    {
        public static void StampDemoDocument(Guid companyGuid, Guid documentGuid, DoctoDigitalBase document)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Document statuses in the company's store.
    /// </summary>
    public static class DigitalStorageInterface
    {
        public static void SaveUpdateDocumentStatus(Guid documentGuid, string indexName, MetadataEstatus status)
        {
            throw new NotImplementedException();
        }

        public static DocumentStatus GetDocumentStatus(Guid documentGuid, string indexName)
        {
            throw new NotImplementedException();
        }
    }

    public static class PSRDDInterface
    {
        public static string GetHash(string xml)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// The worker that sends the queued digital documents to the PSRDD.
    /// </summary>
    public static class ProcessDocumentsWorkerMonitor
    {
        public static void RelateSessionWorker()
        {
            throw new NotImplementedException();
        }
    }
}
