/*
 * Pairs one schema or namespace message with its result type. Both values are fixed by the
 * constructor and read-only afterwards; ValidationSchema collects these objects in messageResult.
 */
namespace CFDStamp.Implement.Validation
{
    public class ValidationMessageResult
    {
        private string messagefield;

        private TypeValidationResult typeValidationResultField;

        public string message
        {
            get
            {
                return this.messagefield;
            }
        }

        public TypeValidationResult typeValidationResult
        {
            get
            {
                return this.typeValidationResultField;
            }
        }

        public ValidationMessageResult(TypeValidationResult typeValidationResult, string message)
        {
            this.messagefield = message;
            this.typeValidationResultField = typeValidationResult;
        }
    }
}
