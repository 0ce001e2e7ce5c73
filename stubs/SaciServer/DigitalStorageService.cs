// Stand-in for the application server's document store service (not part of this project):
// each company's documents are files <data>/<company guid>/documents/<guid>.json, each the JSON
// list of its index terms (guid, uuid, fecha in ticks, DocumentReferences, ...).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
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
        static readonly object Lock = new object();

        public QueryViewerRows SearchDocumentMultipleValues(string indexName, string query, string fields, bool wildcard, Paging paging, SortFieldType sortField, bool reverse)
        {
            var terms = Regex.Matches(query, "\"([^\":]+):([^\"]*)\"").Cast<Match>()
                .Select(m => new { Field = m.Groups[1].Value, Value = m.Groups[2].Value }).ToList();
            lock (Lock)
            {
                var found = Documents(indexName).Where(d => terms.All(t => Matches(Get(d.Terms, t.Field), t.Value)));
                Func<Document, long> key = d => long.TryParse(Get(d.Terms, sortField.ToString()), out long v) ? v : 0;
                found = reverse ? found.OrderByDescending(key) : found.OrderBy(key);
                return new QueryViewerRows
                {
                    rows = found.Skip(paging.beginRange).Take(Math.Max(0, paging.endRange - paging.beginRange))
                        .Select(d => JsonConvert.SerializeObject(d.Terms)).ToArray()
                };
            }
        }

        public void SetReferences(string guidSession, MetadataDocumentRefs[] references)
        {
            string company = Company(guidSession);
            lock (Lock)
            {
                foreach (var reference in references)
                {
                    var document = Documents(company).FirstOrDefault(d => Path.GetFileNameWithoutExtension(d.File) == reference.Guid)
                        ?? throw new FaultException("No existe el documento " + reference.Guid);
                    var list = ReadReferences(document);
                    list.Add(reference.Reference);
                    WriteReferences(document, list);
                }
            }
        }

        public void RemoveAllReferencesByGuid(string guidSession, string[] guids)
        {
            string company = Company(guidSession);
            lock (Lock)
            {
                foreach (var document in Documents(company))
                {
                    var list = ReadReferences(document);
                    if (list.RemoveAll(r => guids.Contains(r.Guid, StringComparer.OrdinalIgnoreCase)) > 0)
                        WriteReferences(document, list);
                }
            }
        }

        public string[][] GetDocumentFieldValues(string guidSession, string field, string[] values, string[] fields)
        {
            string company = Company(guidSession);
            lock (Lock)
            {
                var documents = Documents(company).ToList();
                return values.Select(value =>
                {
                    var document = documents.FirstOrDefault(d => string.Equals(Get(d.Terms, field), value, StringComparison.OrdinalIgnoreCase));
                    return document == null ? new[] { "0" }
                        : new[] { "1" }.Concat((fields ?? new string[0]).Select(f => Get(document.Terms, f) ?? "")).ToArray();
                }).ToArray();
            }
        }

        public string GetXMLDocument(string guidSession, string guidDocument)
        {
            string file = Path.Combine(Folder(Company(guidSession)), guidDocument + ".xml");
            if (!File.Exists(file)) throw new FaultException("No existe el documento " + guidDocument);
            return File.ReadAllText(file);
        }

        class Document
        {
            public string File;
            public List<IndexTerm> Terms;
        }

        static string Folder(string company) => Path.Combine(Program.DataFolder, company, "documents");

        static IEnumerable<Document> Documents(string company)
        {
            string folder = Folder(company);
            if (!Directory.Exists(folder)) return Enumerable.Empty<Document>();
            return Directory.GetFiles(folder, "*.json").Select(f => new Document
            {
                File = f,
                Terms = JsonConvert.DeserializeObject<List<IndexTerm>>(File.ReadAllText(f))
            }).ToList();
        }

        static string Get(List<IndexTerm> terms, string name)
            => terms.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

        /// <summary>"[from TO to]" compares numbers; any other value must equal one word of the stored value.</summary>
        static bool Matches(string stored, string value)
        {
            if (stored == null) return false;
            var range = Regex.Match(value, @"^\[(-?\d+) TO (-?\d+)\]$");
            if (range.Success)
                return long.TryParse(stored, out long v) && v >= long.Parse(range.Groups[1].Value) && v <= long.Parse(range.Groups[2].Value);
            return Regex.Split(stored, @"[^\w-]+").Contains(value, StringComparer.OrdinalIgnoreCase);
        }

        static List<MetadataDocumentRef> ReadReferences(Document document)
        {
            string value = Get(document.Terms, References);
            return string.IsNullOrEmpty(value) ? new List<MetadataDocumentRef>() : JsonConvert.DeserializeObject<List<MetadataDocumentRef>>(value);
        }

        static void WriteReferences(Document document, List<MetadataDocumentRef> list)
        {
            document.Terms.RemoveAll(t => string.Equals(t.Name, References, StringComparison.OrdinalIgnoreCase));
            document.Terms.Add(new IndexTerm { Name = References, Value = JsonConvert.SerializeObject(list) });
            File.WriteAllText(document.File, JsonConvert.SerializeObject(document.Terms, Formatting.Indented));
        }

        /// <summary>The company of the session: ControlTagSaci.GuidDSL of its "ObSession" value.</summary>
        static string Company(string guidSession)
        {
            SessionsService.Find(guidSession).Values.TryGetValue("ObSession", out object value);
            return (value as ObSession)?.ControlTagSaci?.GuidDSL ?? throw new FaultException("La sesión no tiene empresa");
        }
    }
}
