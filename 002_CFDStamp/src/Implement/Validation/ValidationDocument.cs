/*
 * Data returned to callers of the upload and reception operations. A ValidationDocument holds one
 * upload's bytes and guid together with its ValidationResult, which lists the item checks and the
 * duplicate details. All three are serializable property bags with no logic.
 */
using System;
using DSLCommon;

namespace CFDStamp.Implement.Validation
{
    /// <summary>
    /// An uploaded document with its validation result.
    /// </summary>
    [Serializable]
    public class ValidationDocument
    {
        public string GuidDocument { get; set; }
        public string FileName { get; set; }
        public byte[] Document { get; set; }
        public byte[] ExtraDocument { get; set; }
        /// <summary>
        /// Set from Result.documentType after the uploader's remapping, so the two match.
        /// </summary>
        public MetadataType DocumentType { get; set; }
        public string MetaDataModifiedStrings { get; set; }
        public ValidationResult Result { get; set; }
    }

    /// <summary>
    /// The checks made on a tax document; IsValid is false when any of them failed.
    /// </summary>
    [Serializable]
    public class ValidationResult
    {
        public MetadataType documentType { get; set; }
        public string DateIssue { get; set; }
        public string Number { get; set; }
        public string Serial { get; set; }
        public string RFCIssuer { get; set; }
        public bool IsValid { get; set; }
        public bool IsDuplicated { get; set; }
        /// <summary>
        /// When storing finds a hash duplicate, DuplicatedField is "Hash" and DuplicatedGuid is the
        /// guid of the document already stored.
        /// </summary>
        public string DuplicatedField { get; set; }
        public string DuplicatedValue { get; set; }
        public string DuplicatedGuid { get; set; }
        public ValidationItemResult[] ValidationItemResult { get; set; }
    }

    [Serializable]
    public class ValidationItemResult
    {
        public string codeValidation { get; set; }
        public string descriptionValidation { get; set; }
        public TypeValidationResult validationResult { get; set; }
    }
}
