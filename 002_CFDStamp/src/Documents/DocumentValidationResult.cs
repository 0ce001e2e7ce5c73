using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CFDStamp.Implement.Validation;
using DigitalStorage.Documents;
using Indexer.Implement.Index;
using Newtonsoft.Json;

namespace CFDStamp.Documents
{
    /// <summary>
    /// The validation result of an uploaded document, stored beside it.
    /// </summary>
    public class DocumentValidationResult : DocumentBase<ValidationResult>
    {
        public DocumentValidationResult(string indexName, Guid guidDocument, ValidationResult document)
            : base(indexName, guidDocument, document, null)
        {
        }

        /// <summary>
        /// The stored result whose index row is given (the row of a "Lucene" search: the file of
        /// the result's terms, named by its guid).
        /// </summary>
        public DocumentValidationResult(string indexName, string row)
            : base(indexName, new Guid(Path.GetFileNameWithoutExtension(row)), null)
        {
        }

        /// <summary>
        /// Guid of the result already stored for the document, or the guid of this one.
        /// </summary>
        public Guid IsDuplicated(string guidDocument)
        {
            string stored = new DigitalStorage.DigitalStorage().SearchDocument(_indexName, "\"guidReference:" + guidDocument + "\" \"type:ValidationResult\"").rows.FirstOrDefault();
            if (stored == null)
                return GuidDocument;
            // A "Lucene" row is the file of the terms; a SQL row the terms themselves, with GuidDocument.
            return stored.EndsWith(".json")
                ? new Guid(Path.GetFileNameWithoutExtension(stored))
                : new Guid(JsonConvert.DeserializeObject<List<IndexTerm>>(stored).First(t => t.Name == "GuidDocument").Value);
        }
    }
}
