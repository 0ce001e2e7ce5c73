// Stand-in for the application server's document store service (not part of this project):
// each company's documents are files <data>/<company guid>/documents/<guid>.json, each the JSON
// list of its index terms (guid, uuid, fecha in ticks, DocumentReferences, ...), read and written
// through the store library stand-in (DigitalStorage.Store) that the plug-ins use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using DigitalStorage;
using Indexer.Implement.Index;
using Newtonsoft.Json;
using SaciEntities.Indexer;
using SaciEntities.Sessions.Etc;
using SaciReferences.DigitalStorageServices;

namespace SaciServer
{
    public class DigitalStorageService : IDigitalStorageServices
    {
        const string References = "DocumentReferences";

        public QueryViewerRows SearchDocumentMultipleValues(string indexName, string query, string fields, bool wildcard, Paging paging, SortFieldType sortField, bool reverse)
        {
            var found = Store.Search(indexName, query);
            Func<List<IndexTerm>, long> key = d => long.TryParse(Store.Get(d, sortField.ToString()), out long v) ? v : 0;
            found = reverse ? found.OrderByDescending(key) : found.OrderBy(key);
            return new QueryViewerRows
            {
                rows = found.Skip(paging.beginRange).Take(Math.Max(0, paging.endRange - paging.beginRange))
                    .Select(d => JsonConvert.SerializeObject(d)).ToArray()
            };
        }

        public void SetReferences(string guidSession, MetadataDocumentRefs[] references)
        {
            string company = Company(guidSession);
            lock (Store.Lock)
            {
                foreach (var reference in references)
                {
                    var document = Store.Read(company, reference.Guid) ?? throw new FaultException("No existe el documento " + reference.Guid);
                    var list = ReadReferences(document);
                    list.Add(reference.Reference);
                    WriteReferences(company, document, list);
                }
            }
        }

        public void RemoveAllReferencesByGuid(string guidSession, string[] guids)
        {
            string company = Company(guidSession);
            lock (Store.Lock)
            {
                foreach (var document in Store.Documents(company))
                {
                    var list = ReadReferences(document);
                    if (list.RemoveAll(r => guids.Contains(r.Guid, StringComparer.OrdinalIgnoreCase)) > 0)
                        WriteReferences(company, document, list);
                }
            }
        }

        public string[][] GetDocumentFieldValues(string guidSession, string field, string[] values, string[] fields)
        {
            string company = Company(guidSession);
            var documents = Store.Documents(company).ToList();
            return values.Select(value =>
            {
                var document = documents.FirstOrDefault(d => string.Equals(Store.Get(d, field), value, StringComparison.OrdinalIgnoreCase));
                return document == null ? new[] { "0" }
                    : new[] { "1" }.Concat((fields ?? new string[0]).Select(f => Store.Get(document, f) ?? "")).ToArray();
            }).ToArray();
        }

        public string GetXMLDocument(string guidSession, string guidDocument)
        {
            string file = Store.XmlFile(Company(guidSession), guidDocument);
            if (!File.Exists(file)) throw new FaultException("No existe el documento " + guidDocument);
            return File.ReadAllText(file);
        }

        static List<MetadataDocumentRef> ReadReferences(List<IndexTerm> document)
        {
            string value = Store.Get(document, References);
            return string.IsNullOrEmpty(value) ? new List<MetadataDocumentRef>() : JsonConvert.DeserializeObject<List<MetadataDocumentRef>>(value);
        }

        static void WriteReferences(string company, List<IndexTerm> document, List<MetadataDocumentRef> list)
            => Store.Set(company, Store.Get(document, "guid"), References, JsonConvert.SerializeObject(list));

        /// <summary>The company of the session: ControlTagSaci.GuidDSL of its "ObSession" value.</summary>
        static string Company(string guidSession)
        {
            SessionsService.Find(guidSession).Values.TryGetValue("ObSession", out object value);
            return (value as ObSession)?.ControlTagSaci?.GuidDSL ?? throw new FaultException("La sesión no tiene empresa");
        }
    }
}
