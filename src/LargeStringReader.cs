using System.IO;
using System.Text;

namespace Repository
{
    /// <summary>
    /// A readable stream of a string's UTF-8 bytes.
    /// </summary>
    public class LargeStringReader : MemoryStream
    {
        public LargeStringReader(string text) : base(Encoding.UTF8.GetBytes(text), false)
        {
        }
    }
}
