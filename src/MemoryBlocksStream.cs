using System.IO;
using System.Text;

namespace Repository
{
    /// <summary>
    /// A seekable in-memory stream: empty to write into, or over given bytes to read them.
    /// </summary>
    public class MemoryBlocksStream : MemoryStream
    {
        public MemoryBlocksStream()
        {
        }

        public MemoryBlocksStream(byte[] data) : base(data, false)
        {
        }

        /// <summary>
        /// The content stays readable after the stream is closed, as by a writer that owns it
        /// (RepoTools.ListToBlob rewinds and wraps it after disposing its XML writer).
        /// </summary>
        protected override void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// The content as UTF-8 text.
        /// </summary>
        public override string ToString()
        {
            return Encoding.UTF8.GetString(ToArray());
        }

        /// <summary>
        /// Reads any stream to its end, also one that can't seek.
        /// </summary>
        public static byte[] StreamToArray(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>
        /// Reads any stream to its end as text; a null encoding means UTF-8.
        /// </summary>
        public static string StreamToString(Stream stream, Encoding encoding)
        {
            return (encoding ?? Encoding.UTF8).GetString(StreamToArray(stream));
        }
    }
}
