/*
 * Checks an XDocument against an XmlSchemaSet and gathers the outcome into one
 * ValidateXMLResponse. The constructor compiles the set if needed, and validate runs
 * XDocument.Validate with a handler that copies each error or warning message into the response.
 * An exception during validation adds a fixed code string instead.
 */
using System;
using DSLCommon;
using System.Xml.Schema;
using System.Xml.Linq;

namespace Validator.Base
{
    public class ValidationSchema
    {
        private readonly XDocument document;
        private readonly XmlSchemaSet schemaSet;
        /// <summary>
        /// Created once per instance and returned by every validate call, so calling validate again
        /// adds to the same messages.
        /// </summary>
        private ValidateXMLResponse response;

        public ValidationSchema(XDocument document, XmlSchemaSet schemaSet)
        {
            this.document = document;
            this.schemaSet = schemaSet;
            this.response = new ValidateXMLResponse();

            if (!this.schemaSet.IsCompiled)
                this.schemaSet.Compile();
        }

        public ValidateXMLResponse validate()
        {
            return ValidateXMLSchema();
        }

        private ValidateXMLResponse ValidateXMLSchema()
        {
            try
            {
                this.document.Validate(this.schemaSet, this.ValidationEventHandler);
            }
            catch (Exception)
            {
                // Messages collected before the exception stay in the response beside this code.
                this.response.AddError("12021");
            }
            return this.response;
        }

        private void ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            if (e.Severity == XmlSeverityType.Error)
            {
                this.response.AddError(e.Message);
            }
            else if (e.Severity == XmlSeverityType.Warning)
            {
                this.response.AddWarning(e.Message);
            }
        }
    }
}
