// Stand-in for the application server's document store library "ADD" (DigitalStorage, not part
// of this project): storage kind per company, document statuses, metadata and searches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DSLCommon;
using Indexer.Implement.Index;
using Newtonsoft.Json;
using SaciEntities.Indexer;

namespace DigitalStorage
{
    public interface IDigitalStorage
    {
        QueryViewerRows SearchDocument(string indexName, string query);
        MetadataEstatus GetDocumentStatus(string guidSession, string guidDocument);
        void SetMetadataApp(string guidSession, string guidDocument, MetadataAppType appType, string value);
        MetadataType GetDocumentType(string guidSession, string guidDocument);
        string GetXMLDocument(string guidSession, string guidDocument);
        IEnumerable<DocumentRef> GetAssociatedDocuments(string guidSession, string guidDocument);
        DSLCommon.CFD.Comprobante GetComprobanteCFD(string guidSession, string guidDocument);
        List<MetadataField> GetDocFieldsUniqueInPeriod(string guidSession, string[] fields, string query);
        List<string> GetDocFieldsInPeriod(string guidSession, string field, string query, int fromDoc, int toDoc);
        IEnumerable<List<string>> GetDocumentFieldValues(string guidSession, string field, List<string> values, List<string> fields);
        string IndexDirectory_worker(Dictionary<string, object> parameters);
    }

    /// <summary>The SQL store of the documents (the other kind is the "Lucene" index); both kinds keep their files in <see cref="Store"/>.</summary>
    public class DigitalStorage : IDigitalStorage
    {
        /// <summary>
        /// The documents found: for a "Lucene" company each row is the file of the document's terms
        /// under the store's folder; for the SQL store it is the JSON list of its terms, with "GuidDocument".
        /// </summary>
        public QueryViewerRows SearchDocument(string indexName, string query)
        {
            bool lucene = Store.Provider(indexName) == "Lucene";
            return new QueryViewerRows
            {
                rows = Store.Search(indexName, query).Select(terms => lucene
                    ? Path.Combine(indexName, "documents", Store.Get(terms, "guid") + ".json")
                    : JsonConvert.SerializeObject(terms.Concat(new[] { new IndexTerm { Name = "GuidDocument", Value = Store.Get(terms, "guid") } }))).ToArray()
            };
        }

        public MetadataEstatus GetDocumentStatus(string guidSession, string guidDocument)
            => (MetadataEstatus)new DocumentStatusDS(new Guid(guidDocument), Store.Company(guidSession)).GetDocumentStatus().Status;

        public void SetMetadataApp(string guidSession, string guidDocument, MetadataAppType appType, string value)
            => SetMetadataAppWOSession(Store.Company(guidSession), guidDocument, appType, value);

        public MetadataType GetDocumentType(string guidSession, string guidDocument) => GetDocumentTypeWOSession(Store.Company(guidSession), guidDocument);

        public string GetXMLDocument(string guidSession, string guidDocument) => GetXMLString(Store.Company(guidSession), guidDocument);

        /// <summary>The documents that reference this one (term guidReference).</summary>
        public IEnumerable<DocumentRef> GetAssociatedDocuments(string guidSession, string guidDocument)
        {
            return Store.Search(Store.Company(guidSession), "\"guidReference:" + guidDocument + "\"").Select(terms => new DocumentRef
            {
                GuidDocument = Store.Get(terms, "guid"),
                DocumentType = (MetadataType)Enum.Parse(typeof(MetadataType), Store.Get(terms, "type"), true)
            }).ToList();
        }

        public DSLCommon.CFD.Comprobante GetComprobanteCFD(string guidSession, string guidDocument)
            => Serializer.DeserializeObject<DSLCommon.CFD.Comprobante>(GetXMLDocument(guidSession, guidDocument));

        /// <summary>Each distinct value of the fields among the documents of the query.</summary>
        public List<MetadataField> GetDocFieldsUniqueInPeriod(string guidSession, string[] fields, string query)
        {
            var documents = Store.Search(Store.Company(guidSession), query).ToList();
            return fields.SelectMany(field => documents.Select(d => Store.Get(d, field)).Where(v => v != null).Distinct()
                .Select(value => new MetadataField { Name = field, Value = value })).ToList();
        }

        /// <summary>The field of the documents of the query, from document fromDoc up to toDoc (by date).</summary>
        public List<string> GetDocFieldsInPeriod(string guidSession, string field, string query, int fromDoc, int toDoc)
        {
            return Store.Search(Store.Company(guidSession), query).OrderBy(d => Store.Get(d, "fecha")).Skip(fromDoc)
                .Take(Math.Max(0, toDoc - fromDoc)).Select(d => Store.Get(d, field)).ToList();
        }

        /// <summary>One row per value found in field: the value, then the document's other fields.</summary>
        public IEnumerable<List<string>> GetDocumentFieldValues(string guidSession, string field, List<string> values, List<string> fields)
        {
            var documents = Store.Documents(Store.Company(guidSession)).ToList();
            return values.Select(value => documents.FirstOrDefault(d => string.Equals(Store.Get(d, field), value, StringComparison.OrdinalIgnoreCase)))
                .Where(d => d != null).Select(d => new[] { Store.Get(d, field) }.Concat((fields ?? new List<string>()).Select(f => Store.Get(d, f))).ToList()).ToList();
        }

        /// <summary>Moves the documents written in "directoryPath" (terms and bodies) into the index "indexName".</summary>
        public string IndexDirectory_worker(Dictionary<string, object> parameters)
        {
            string company = (string)parameters["indexName"], folder = (string)parameters["directoryPath"];
            string target = Path.Combine(Store.Folder, company, "documents");
            Directory.CreateDirectory(target);
            // The terms written in the folder are added to those the document already has (its
            // application metadata and references are set in the store directly).
            lock (Store.Lock)
                foreach (string file in Directory.GetFiles(folder))
                    if (file.EndsWith(".json"))
                        Store.Set(company, Path.GetFileNameWithoutExtension(file), JsonConvert.DeserializeObject<List<IndexTerm>>(File.ReadAllText(file))
                            .Select(t => Term(t.Name, t.Value)).ToArray());
                    else
                        File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            Directory.Delete(folder, true);
            return company;
        }

        public MetadataType GetDocumentTypeWOSession(string indexName, string guidDocument)
            => (MetadataType)Enum.Parse(typeof(MetadataType), Store.Get(indexName, guidDocument, "type") ?? "cfdi", true);

        public string GetXMLString(string indexName, string guidDocument)
        {
            string file = Store.XmlFile(indexName, guidDocument);
            if (!File.Exists(file)) throw new ExceptionDSL("No existe el documento " + guidDocument, "12404");
            return File.ReadAllText(file);
        }

        public string GetMetadataAppWOSession(string indexName, string guidDocument, MetadataAppType appType)
            => new MetadataDocument(indexName, new Guid(guidDocument)).GetMetadataApp<string>(appType);

        public void SetMetadataAppWOSession(string indexName, string guidDocument, MetadataAppType appType, string value)
            => new MetadataDocument(indexName, new Guid(guidDocument)).SetMetadataApp(new MetadataAppParam { AppType = appType, ValueProperty = value });

        public void SetReferenceWOSession(string indexName, string guidDocument, MetadataDocumentRef reference, int direction)
            => new MetadataDocument(indexName, new Guid(guidDocument)).AddReference(reference);

        public Certificado getCertificateComplete(string guidSession, string guidCertificate)
            => getCertificateCompleteWOSession(Store.Company(guidSession), guidCertificate, null);

        public Certificado getCertificateCompleteWOSession(string indexName, string guidCertificate, string rfc)
            => (Certificado)new Documents.DocumentCertificate(indexName, new Guid(guidCertificate), rfc).GetDocument();

        public void SaveUpdateDocumentStatus(string indexName, StorageBaseEntities.DocumentStatus status, string sqlDocumentType)
            => Store.Set(indexName, status.DocumentGuid.ToString(), Term("status", status.Status.ToString()), Term("sqlType", sqlDocumentType),
                Term("errorStatus", status.iError), Term("errorMessage", status.ErrorMessage));

        /// <summary>The error of the document (its status Error); an error without a code only records the message.</summary>
        public void SaveUpdateDocumentStatusError(ExceptionDSL error, string indexName, string guidDocument, string sqlDocumentType)
            => Store.Set(indexName, guidDocument, DocumentStatusDS.ErrorTerms(error).Concat(new[] { Term("sqlType", sqlDocumentType) }).ToArray());

        public StorageBaseEntities.DocumentStatus GetDocumentStatusError(string indexName, string guidDocument)
        {
            var terms = Store.Read(indexName, guidDocument);
            return new StorageBaseEntities.DocumentStatus
            {
                DocumentGuid = new Guid(guidDocument),
                Status = int.Parse(Store.Get(terms, "status") ?? "0"),
                iError = Store.Get(terms, "errorStatus"),
                ErrorMessage = Store.Get(terms, "errorMessage")
            };
        }

        public static KeyValuePair<string, string> Term(string name, string value) => new KeyValuePair<string, string>(name, value);
    }

    public static class StorageTypeList
    {
        /// <summary>Name of the storage the company (index) uses: "Lucene" or the SQL store.</summary>
        public static string getActualStorageName(string indexName, string key, bool refresh = false) => Store.Provider(indexName);
    }

    /// <summary>Status of a document in the "Lucene" index.</summary>
    public class DocumentStatusDS
    {
        private readonly string _guid, _indexName;

        public DocumentStatusDS(Guid guidDocument, string indexName)
        {
            _guid = guidDocument.ToString();
            _indexName = indexName;
        }

        /// <summary>The stored status; Provisional for a document the store does not have yet.</summary>
        public Context.DocumentStatus GetDocumentStatus() => new Context.DocumentStatus { Status = int.Parse(Store.Get(_indexName, _guid, "status") ?? "0") };

        /// <summary>The status, clearing an earlier error.</summary>
        public void SaveUpdateDocumentStatus(MetadataEstatus status)
            => Store.Set(_indexName, _guid, DigitalStorage.Term("status", ((int)status).ToString()), DigitalStorage.Term("errorStatus", null), DigitalStorage.Term("errorMessage", null));

        public void SaveUpdateDocumentOnlyStatus(MetadataEstatus status) => Store.Set(_indexName, _guid, "status", ((int)status).ToString());

        /// <summary>The error of the document (its status Error); an error without a code only records the message.</summary>
        public void SaveUpdateDocumentStatusError(ExceptionDSL error) => Store.Set(_indexName, _guid, ErrorTerms(error));

        /// <summary>The error's code and message, and status Error unless the code is empty.</summary>
        internal static KeyValuePair<string, string>[] ErrorTerms(ExceptionDSL error)
        {
            var terms = new[] { DigitalStorage.Term("errorStatus", error.CodeError), DigitalStorage.Term("errorMessage", error.Message) };
            return string.IsNullOrEmpty(error.CodeError) ? terms : terms.Concat(new[] { DigitalStorage.Term("status", ((int)MetadataEstatus.Error).ToString()) }).ToArray();
        }
    }

    /// <summary>The stored metadata record of a document.</summary>
    public class Metadata
    {
        public string GuidDocument { get; set; }
        public object MetadataApp { get; set; }
    }

    /// <summary>
    /// A document of a company index and its metadata: its index terms, and, for a document with a
    /// body, the body in XML and the terms read from it.
    /// </summary>
    public class MetadataDocument : Interface.IDocument
    {
        protected string _indexName;

        public Guid GuidDocument { get; set; }

        public MetadataDocument(string indexName, Guid guidDocument)
        {
            _indexName = indexName;
            GuidDocument = guidDocument;
        }

        string Guid => GuidDocument.ToString();

        /// <summary>The document's content (its model, its XML text or a certificate); null for metadata only.</summary>
        protected virtual object Content { get => null; set { } }

        /// <summary>Name of the document's type in the index ("type" term).</summary>
        protected virtual string TypeName => null;

        /// <summary>The content in XML; null when it has none.</summary>
        protected virtual string Body => GetDocument() == null ? null : Content as string ?? Serializer.SerializeObject(Content);

        public object GetDocument()
        {
            if (Content == null)
                Content = Load();
            return Content;
        }

        /// <summary>The stored content: the body read back, or null when the store has none.</summary>
        protected virtual object Load()
        {
            string file = Store.XmlFile(_indexName, Guid);
            return File.Exists(file) ? ContentOf(File.ReadAllText(file)) : null;
        }

        protected virtual object ContentOf(string xml) => xml;

        /// <summary>The body the document will be stored with (kept in this object until its metadata is set).</summary>
        public void SetDocumentBody() => _hash = _hash ?? (Body == null ? null : Util.GetHashCodeFromString(Body));

        private string _hash;

        /// <summary>Another stored document of the company with the same body; Guid.Empty when there is none.</summary>
        public Guid IsDuplicated()
        {
            SetDocumentBody();
            return IsDuplicatedByTerm("hash", _hash);
        }

        /// <summary>As IsDuplicated, also against the hashes of the documents of the same load.</summary>
        public Guid IsDuplicated(ref Dictionary<string, Guid> hashes)
        {
            Guid stored = IsDuplicated();
            if (stored != System.Guid.Empty) return stored;
            if (hashes.TryGetValue(_hash, out Guid loaded) && loaded != GuidDocument) return loaded;
            hashes[_hash] = GuidDocument;
            return System.Guid.Empty;
        }

        /// <summary>Another stored document of the company whose term has that value; Guid.Empty when there is none.</summary>
        public Guid IsDuplicatedByTerm(string field, string value)
        {
            if (string.IsNullOrEmpty(value)) return System.Guid.Empty;
            var found = Store.Search(_indexName, "\"" + field + ":" + value + "\"").Select(d => Store.Get(d, "guid")).FirstOrDefault(g => !string.Equals(g, Guid, StringComparison.OrdinalIgnoreCase));
            return found == null ? System.Guid.Empty : new Guid(found);
        }

        public Metadata GetMetadata() => new Metadata
        {
            GuidDocument = Guid,
            MetadataApp = (Store.Read(_indexName, Guid) ?? new List<IndexTerm>()).Where(t => t.Name.StartsWith(AppPrefix)).ToDictionary(t => t.Name.Substring(AppPrefix.Length), t => t.Value)
        };

        const string AppPrefix = "MetadataApp.";

        /// <summary>The application metadata of that slot; default when it has none.</summary>
        public T GetMetadataApp<T>(MetadataAppType appType)
        {
            string value = Store.Get(_indexName, Guid, AppPrefix + appType.ToString());
            return value == null ? default(T) : JsonConvert.DeserializeObject<T>(value);
        }

        /// <summary>The metadata of a row of a "Lucene" search: the document's terms.</summary>
        public Metadata DesserializeMetadata(string metadata)
            => new Metadata { GuidDocument = Store.Get(JsonConvert.DeserializeObject<List<IndexTerm>>(metadata), "guid") };

        public void SetMetadata() => Write(null, null, null, true);
        public void SetMetadata(bool overwrite) => Write(null, null, null, overwrite);
        public void SetMetadata(string folder) => Write(folder, null, null, true);
        public void SetMetadata(string folder, bool overwrite) => Write(folder, null, null, overwrite);
        public void SetMetadata(MetadataEstatus status, bool overwrite) => Write(null, status, null, overwrite);
        public void SetMetadata(MetadataEstatus status, MetadataType type, bool overwrite) => Write(null, status, type.ToString(), overwrite);

        /// <summary>
        /// Stores the body and the terms read from it (type, hash, dates, RFCs, uuid, ...) with the
        /// status, in the company's index or, with a folder, in that folder for IndexDirectory_worker.
        /// </summary>
        private void Write(string folder, MetadataEstatus? status, string type, bool overwrite)
        {
            string file = folder == null ? Store.DocumentFile(_indexName, Guid) : Path.Combine(folder, Guid + ".json");
            if (!overwrite && File.Exists(file)) return;
            GetDocument();
            string body = Body;
            var terms = new List<KeyValuePair<string, string>> { DigitalStorage.Term("type", type ?? TypeName) };
            terms.AddRange(ContentTerms());
            if (status != null) terms.Add(DigitalStorage.Term("status", ((int)status).ToString()));
            if (body != null)
            {
                _hash = _hash ?? Util.GetHashCodeFromString(body);
                terms.Add(DigitalStorage.Term("hash", Store.Get(_indexName, Guid, "hash") ?? _hash));
                terms.AddRange(TermsOf(body));
            }
            terms.RemoveAll(t => t.Value == null);
            if (folder != null)
            {
                Directory.CreateDirectory(folder);
                var list = new List<IndexTerm> { new IndexTerm { Name = "guid", Value = Guid } };
                list.AddRange(terms.Select(t => new IndexTerm { Name = t.Key, Value = t.Value }));
                File.WriteAllText(file, JsonConvert.SerializeObject(list, Formatting.Indented));
                if (body != null) File.WriteAllText(Path.ChangeExtension(file, ".xml"), body);
                return;
            }
            lock (Store.Lock)
            {
                Store.Set(_indexName, Guid, terms.ToArray());
                if (body != null) File.WriteAllText(Store.XmlFile(_indexName, Guid), body);
            }
        }

        /// <summary>Terms of a content without a body (a certificate's).</summary>
        protected virtual IEnumerable<KeyValuePair<string, string>> ContentTerms() => new KeyValuePair<string, string>[0];

        /// <summary>The index terms of a fiscal XML: the root's attributes, issuer and receiver RFC, date, uuid (and UUIDRetenciones of a withholding).</summary>
        private static IEnumerable<KeyValuePair<string, string>> TermsOf(string body)
        {
            XElement root;
            try { root = XElement.Parse(body); }
            catch (System.Xml.XmlException) { yield break; }
            foreach (XAttribute attribute in root.Attributes().Where(a => !a.IsNamespaceDeclaration))
                yield return DigitalStorage.Term(attribute.Name.LocalName.ToLowerInvariant(), attribute.Value);
            Func<string, XElement> element = name => root.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
            Func<XElement, string> rfc = e => (string)e?.Attributes().FirstOrDefault(a => a.Name.LocalName.ToLowerInvariant().Contains("rfc"));
            yield return DigitalStorage.Term("emisor rfc", rfc(element("Emisor")) ?? (string)root.Attribute("RFC"));
            yield return DigitalStorage.Term("receptor rfc", rfc(element("Receptor")));
            yield return DigitalStorage.Term("uuid", (string)element("TimbreFiscalDigital")?.Attribute("UUID"));
            if (root.Name.LocalName == "Retenciones")
                yield return DigitalStorage.Term("UUIDRetenciones", (string)element("TimbreFiscalDigital")?.Attribute("UUID"));
            string date = (string)root.Attributes().FirstOrDefault(a => a.Name.LocalName.ToLowerInvariant() == "fecha");
            if (DateTime.TryParse(date, out DateTime fecha))
                yield return DigitalStorage.Term("fecha", fecha.Ticks.ToString());
        }

        /// <summary>The kind of the stored XML by its root element: "CFDI" (a Comprobante) or its own name.</summary>
        public string getType()
        {
            string root = XElement.Parse(Body).Name.LocalName;
            return root == "Comprobante" ? "CFDI" : root;
        }

        /// <summary>The version of the stored XML (its root's Version).</summary>
        public string getComprobantVersion()
            => (string)XElement.Parse(Body).Attributes().FirstOrDefault(a => a.Name.LocalName.ToLowerInvariant() == "version");

        /// <summary>These attributes of the node at the XPath of the stored XML, by name.</summary>
        public Dictionary<string, string> getNodeAttributes(string xpath, List<string> attributes)
        {
            var node = System.Xml.XPath.Extensions.XPathSelectElement(XDocument.Parse(Body), xpath);
            return attributes.Where(a => node?.Attribute(a) != null).ToDictionary(a => a, a => node.Attribute(a).Value);
        }

        /// <summary>Writes the value (JSON) into its application metadata slot.</summary>
        public void SetMetadataApp(MetadataAppParam param)
            => Store.Set(_indexName, Guid, AppPrefix + param.AppType.ToString(), JsonConvert.SerializeObject(param.ValueProperty));

        public void AddReference(MetadataDocumentRef reference)
        {
            lock (Store.Lock)
            {
                string value = Store.Get(_indexName, Guid, "DocumentReferences");
                var list = value == null ? new List<MetadataDocumentRef>() : JsonConvert.DeserializeObject<List<MetadataDocumentRef>>(value);
                list.Add(reference);
                Store.Set(_indexName, Guid, DigitalStorage.Term("DocumentReferences", JsonConvert.SerializeObject(list)),
                    DigitalStorage.Term("guidReference", string.Join(" ", list.Select(r => r.Guid))));
            }
        }

        public void SetMetadataAppAccounting(AdditionalAccounting additional) => Store.Set(_indexName, Guid, "AdditionalAccounting", JsonConvert.SerializeObject(additional));
        public void SetMetadataAppDoctoDigital(AdditionalDoctoDigital additional) => Store.Set(_indexName, Guid, "AdditionalDoctoDigital", JsonConvert.SerializeObject(additional));
    }

    public class DocumentRef
    {
        public string GuidDocument { get; set; }
        public MetadataType DocumentType { get; set; }
    }

    public class MetadataField
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

namespace DigitalStorage.Context
{
    public class DocumentStatus
    {
        public int Status { get; set; }
    }
}

namespace DigitalStorage.Interface
{
    public interface IDocument
    {
        object GetDocument();
    }
}

namespace StorageBaseEntities
{
    using System.IO;
    using TimeZone = SaciEntities.Etc.TimeZone;

    /// <summary>A field of a document in the index (the same record as the Indexer's).</summary>
    public class IndexTerm : Indexer.Implement.Index.IndexTerm { }

    public class DocumentStatus
    {
        public Guid DocumentGuid { get; set; }
        public int Status { get; set; }
        public string iError { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>A document of the SQL store and its metadata.</summary>
    public class MetadataDocument : global::DigitalStorage.MetadataDocument
    {
        public MetadataDocument(string indexName, Guid guidDocument) : base(indexName, guidDocument) { }

        protected object _content;

        protected override object Content { get => _content; set => _content = value; }
    }

    public class DocumentCFD : MetadataDocument
    {
        public DocumentCFD(string indexName, Guid guidDocument, DSLCommon.CFD.Comprobante document, TimeZone timeZone) : base(indexName, guidDocument)
        {
            _content = document;
        }

        protected override string TypeName => "CFD_Doc";

        protected override object ContentOf(string xml) => Serializer.DeserializeObject<DSLCommon.CFD.Comprobante>(xml);
    }

    public class DocumentComprobante : MetadataDocument
    {
        public DocumentComprobante(string indexName, Guid guidDocument, string content) : base(indexName, guidDocument)
        {
            _content = string.IsNullOrEmpty(content) ? null : content;
        }

        public DocumentComprobante(string indexName, Guid guidDocument, string guidSession, string content) : this(indexName, guidDocument, content) { }

        protected override string TypeName => _content == null ? null : getType();

        /// <summary>Replaces the stored body with this XML.</summary>
        public void SetDocument(string xml)
        {
            _content = xml;
            File.WriteAllText(global::DigitalStorage.Store.XmlFile(_indexName, GuidDocument.ToString()), xml);
        }

        /// <summary>Replaces the body; the terms follow with SetMetadata.</summary>
        public void SetDocumentToMetadata(string xml) => SetDocument(xml);
    }

    public class DocumentCertificate : MetadataDocument
    {
        private readonly string _rfc;

        public DocumentCertificate(string indexName, Guid guidDocument, string rfc) : base(indexName, guidDocument)
        {
            _rfc = rfc;
        }

        public DocumentCertificate(string indexName, Guid guidDocument, string rfc, Certificado certificate) : this(indexName, guidDocument, rfc)
        {
            _content = certificate;
        }

        protected override string Body => null;

        protected override object Load() => global::DigitalStorage.Store.ReadCertificate(_indexName, GuidDocument.ToString());

        protected override string TypeName => "Certificado";

        protected override IEnumerable<KeyValuePair<string, string>> ContentTerms() => global::DigitalStorage.Store.CertificateTerms((Certificado)_content, _rfc);

        public void LockDocument(bool locked) => global::DigitalStorage.Store.Set(_indexName, GuidDocument.ToString(), "locked", locked.ToString());

        public ValidateCerResponse ValidateDocument(string password)
            => global::DigitalStorage.Store.ValidateCertificate((Certificado)GetDocument(), _rfc, password);
    }

    public class DocumentOther : MetadataDocument
    {
        public DocumentOther(string indexName, Guid guidDocument, Document document) : base(indexName, guidDocument)
        {
            _content = document;
        }
    }
}
