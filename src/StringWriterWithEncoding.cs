/*
 * Makes a StringWriter report a chosen encoding, so XmlSerializer writes that encoding, such as
 * UTF-8, into the XML declaration.
 */
using System.IO;
using System.Text;

namespace Repository
{
    public sealed class StringWriterWithEncoding : StringWriter
    {
        private readonly Encoding encoding;

        public StringWriterWithEncoding()
        {
        }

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
