// Stand-in for the application server's DSLCommon library (not part of this project):
// company locks and per-document "in process" marks, kept in this process.
using System;
using System.Collections.Concurrent;

namespace DSLCommon.semaphore
{
    public enum ProviderProcess
    {
        Document = 0,
        CancelDocument = 1,
        ACUSE_CANCELACION = CancelDocument,
        UpdateXML = 2,
        cfdLoad = 3,
        /// <summary>The mark of the workers that stamp or cancel a document, apart from the service's (Document) that starts them.</summary>
        STAMP = 4
    }

    /// <summary>
    /// Processes that lock a company: the load of documents (cfdLoad) holds the whole company, a
    /// process named with a document holds that document. A claim while either is held throws.
    /// </summary>
    public static class ProviderLock
    {
        private static readonly ConcurrentDictionary<string, ProviderProcess> claims = new ConcurrentDictionary<string, ProviderProcess>();

        public static void canProcessExclusive(string indexName, ProviderProcess process)
        {
            canProcessExclusive(indexName, process, null);
        }

        public static void canProcessExclusive(string indexName, ProviderProcess process, string guidDocument)
        {
            ProviderProcess running;
            if (claims.TryGetValue(indexName, out running))
                throw new ExceptionDSL("La empresa está ocupada por el proceso " + running, "12402");
            if (guidDocument != null && !claims.TryAdd(indexName + "/" + guidDocument, process))
                throw new ExceptionDSL("El documento " + guidDocument + " está ocupado por el proceso " + claims[indexName + "/" + guidDocument], "12402");
            if (process == ProviderProcess.cfdLoad && guidDocument == null && !claims.TryAdd(indexName, process))
                throw new ExceptionDSL("La empresa está ocupada por el proceso " + process, "12402");
        }

        /// <summary>The document's process goes on by itself: its claim is released.</summary>
        public static void setAsyncProcess(string indexName, ProviderProcess process, string guidDocument)
        {
            ProviderProcess removed;
            claims.TryRemove(indexName + "/" + guidDocument, out removed);
        }

        /// <summary>The company's exclusive process has ended: its claim is released.</summary>
        public static void setExclusiveProcess(string indexName, ProviderProcess process)
        {
            ProviderProcess removed;
            claims.TryRemove(indexName, out removed);
        }
    }

    /// <summary>Documents in process, per company, process and document, with the message a process ended with.</summary>
    public static class ProviderSemaphore
    {
        private static readonly System.Collections.Generic.Dictionary<string, string> values = new System.Collections.Generic.Dictionary<string, string>();

        private const string Running = "";

        /// <summary>Marks the document as in process; throws while another process of it runs.</summary>
        public static void canProcessProviderException(string indexName, ProviderProcess process, string guidDocument, string storageName)
        {
            string key = indexName + "/" + process + "/" + guidDocument;
            lock (values)
            {
                if (values.TryGetValue(key, out string value) && value == Running)
                    throw new ExceptionDSL("El documento " + guidDocument + " ya está en proceso", "12403");
                values[key] = Running;
            }
        }

        /// <summary>Ends the document's process, keeping the message it ended with (null: none).</summary>
        public static void setValueProcess(string indexName, ProviderProcess process, string guidDocument, string storageName, string message)
        {
            lock (values)
                values[indexName + "/" + process + "/" + guidDocument] = message ?? "OK";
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
