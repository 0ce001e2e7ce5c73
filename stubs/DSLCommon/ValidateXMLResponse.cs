// Stand-in for the application server's DSLCommon library (not part of this project):
// the response of an XML validation, collecting its errors and warnings.
using System;
using System.Collections.Generic;

namespace DSLCommon
{
    public class ValidateXMLResponse
    {
        public List<string> ErrorMessage { get; } = new List<string>();
        public List<string> WarningMessage { get; } = new List<string>();
        public string xmlValid { get; set; }

        public bool HasError
        {
            get { return ErrorMessage.Count > 0; }
        }

        public void AddError(string message)
        {
            ErrorMessage.Add(message);
        }

        public void AddWarning(string message)
        {
            WarningMessage.Add(message);
        }

        public string GetErrorMessageFromArray(List<string> messages)
        {
            return string.Join(Environment.NewLine, messages);
        }
    }
}
