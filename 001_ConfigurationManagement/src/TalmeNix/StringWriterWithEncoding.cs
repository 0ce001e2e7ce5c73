using System.IO;
using System.Text;

namespace ConfigurationManagement.TalmeNix
{
    /// <summary>
    /// StringWriter que declara la codificación indicada en el XML que se escribe
    /// </summary>
    public class StringWriterWithEncoding : StringWriter
    {
        private readonly Encoding encoding;

        public StringWriterWithEncoding(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return encoding; }
        }
    }
}
