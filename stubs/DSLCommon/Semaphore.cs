// Stand-in for the application server's DSLCommon library (not part of this project):
// company locks and per-document "in process" marks, kept in this process.
using System;
using System.Collections.Concurrent;

namespace DSLCommon.semaphore
{
    public enum ProviderProcess
    {
        Document = 0,
        STAMP = Document,
        CancelDocument = 1,
        ACUSE_CANCELACION = CancelDocument,
        UpdateXML = 2,
        cfdLoad = 3
    }

    public static class ProviderLock
    {
        public static void canProcessExclusive(string indexName, ProviderProcess process)
        {
            throw new NotImplementedException();
        }

        public static void canProcessExclusive(string indexName, ProviderProcess process, string guidDocument)
        {
            throw new NotImplementedException();
        }

        public static void setAsyncProcess(string indexName, ProviderProcess process, string guidDocument)
        {
            throw new NotImplementedException();
        }

        public static void setExclusiveProcess(string indexName, ProviderProcess process)
        {
            throw new NotImplementedException();
        }
    }

    public static class ProviderSemaphore
    {
        public static void canProcessProviderException(string indexName, ProviderProcess process, string guidDocument, string storageName)
        {
            throw new NotImplementedException();
        }

        public static void setValueProcess(string indexName, ProviderProcess process, string guidDocument, string storageName, string message)
        {
            throw new NotImplementedException();
        }
    }
}

namespace DSLCommon.SQLStorage
{
    using DSLCommon.SQLStorage.Entities;

    /// <summary>Upload state of each document of a load, by document guid.</summary>
    public static class FileUploadDictionary
    {
        private static readonly ConcurrentDictionary<string, FileUploadEntity> uploads = new ConcurrentDictionary<string, FileUploadEntity>();

        public static void setFileUpload(string guidDocument, FileUploadEntity entity)
        {
            uploads[guidDocument] = entity;
        }

        public static FileUploadEntity getFileUpload(string guidDocument)
        {
            FileUploadEntity entity;
            return uploads.TryGetValue(guidDocument, out entity) ? entity : null;
        }

        public static void removeFileUpload(string guidDocument)
        {
            FileUploadEntity entity;
            uploads.TryRemove(guidDocument, out entity);
        }
    }
}

namespace DSLCommon.SQLStorage.Entities
{
    public class FileUploadEntity
    {
        public string guidDocument { get; set; }
        public bool isValid { get; set; }
        public string description { get; set; }
    }
}
