/*
 * Result holder for an XML update. Error starts true and the description empty, so callers must
 * clear Error on success.
 */
namespace CFDStamp.Utilities
{
    public class updateXMLResult
    {
        bool error = true;
        string errorDescripcion = "";

        public bool Error
        {
            get { return error; }
            set { error = value; }
        }
        public string ErrorDescripcion
        {
            get { return errorDescripcion; }
            set { errorDescripcion = value; }
        }
    }
}
