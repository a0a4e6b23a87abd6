/*
 * A StringWriter whose Encoding property returns the encoding passed in, so an XmlWriter writing
 * into it names that encoding in its declaration. The text itself is still held as a .NET string.
 */
namespace IXVIVAN.BelviVex.TricPackaging.Classes
{
    using System.Text;

    public class StringWritterWithEncoding : System.IO.StringWriter
    {
        private readonly System.Text.Encoding encoding;

        public StringWritterWithEncoding(System.Text.Encoding encoding)
        {
            this.encoding = encoding;
        }

        public override System.Text.Encoding Encoding
        {
            get
            {
                return this.encoding;
            }
        }
    }
}
