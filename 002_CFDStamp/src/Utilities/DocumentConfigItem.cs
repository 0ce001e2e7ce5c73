namespace CFDStamp.Utilities
{
    /// <summary>
    /// One typed key/value setting of a document type.
    /// </summary>
    public class DocumentConfigItem
    {
        public string Type { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
