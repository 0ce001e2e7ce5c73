using System;
using CFDStamp.Implement.Validation;
using DigitalStorage.Documents;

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
        /// The stored result whose index row is given.
        /// </summary>
        public DocumentValidationResult(string indexName, string row)
            : base(indexName, Guid.Empty, null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Guid of the result already stored for the document, or the guid of this one.
        /// </summary>
        public Guid IsDuplicated(string guidDocument)
        {
            throw new NotImplementedException();
        }
    }
}
