/*
 * Base for document validators: it owns one response that the handler fills with error and warning
 * messages, skipping other severities.
 */
using System.Xml;
using DSLCommon;
using System.Xml.Schema;
namespace Validator.Base
{
    public abstract class ValidatorDouments
    {
        public ValidateXMLResponse res;

        public ValidatorDouments()
        {
            this.res = new ValidateXMLResponse();
        }
        public void configDocument_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            if (e.Severity == XmlSeverityType.Error)
                res.AddError(e.Message);
            else if (e.Severity == XmlSeverityType.Warning)
                res.AddWarning(e.Message);
        }

        /// <summary>
        /// Static, so every subclass and instance shares this one settings object.
        /// </summary>
        public static XmlReaderSettings settings = new XmlReaderSettings();
    }
}
