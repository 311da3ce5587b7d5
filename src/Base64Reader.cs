using System;
using System.IO;

namespace Repository
{
  /// <summary>
  /// The class is useful for converting Base64 encoded data (any binary, coded as Base64 string) into byte[] array on fly.
  /// NOTE!
  /// Base64 encoded number always multiple to 4! That's why Length can be very approximate! But it can't be less then data lenght in TextReaders or Streams!
  /// </summary>
  public class Base64Reader : Stream
  {
    /// <summary>
    /// Size in bytes of each decode step when reading through a TextReader; Read sizes its block
    /// from the caller's count instead, so this value does not change what Read does.
    /// </summary>
    public int ReadChunkSize = 64 * 1024;  //Something about 64Kb. Could be changed before usage, since it does not matter at all!
    private TextReader tr = null;
    private Stream strm = null;
    private bool trDisposable = true;
    private long len = -1, position = 0;

    public Base64Reader(StreamReader sr, bool disposable)
    {
      tr = sr;
      trDisposable = disposable;
    }

    public Base64Reader(StringReader sr, bool disposable)
    {
      tr = sr;
      trDisposable = disposable;
    }

    public Base64Reader(string str)
    {
      tr = new StringReader(str);
      trDisposable = true;     //Always remove strings!
      // Estimate only: 4 base64 chars give 3 bytes, so 8 chars give 6, but padding makes the true
      // count up to 2 bytes less.
      len = str.Length * 3 / 4;
    }

    public Base64Reader(Stream base64ASCIIByteStream, bool disposable)
    {
      strm = base64ASCIIByteStream;
      trDisposable = disposable;
      // Same 3/4 estimate from the ASCII byte count; it needs a stream that reports Length.
      len = strm.Length * 3 / 4;
    }

    public Base64Reader(byte[] base64ASCII)
    {
      strm = new MemoryStream(base64ASCII);
      trDisposable = true;     //Always remove MemoryStreams!
      len = strm.Length * 3 / 4;
    }

    public bool EOF { get { return isEOFReached; } }

    #region Stream Methods

    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    /// <summary>
    /// Once more bytes have been decoded than the estimate allowed for, the actual position is
    /// reported instead.
    /// </summary>
    public override long Length { get { return Math.Max(len, position); } }

    public override long Position
    {
      get
      {
        return position;
      }
      set
      {
        // Only a rewind to zero is supported, and it needs a seekable stream; the leftover decoded
        // bytes are dropped and the end is cleared so the next read starts fresh.
        if (value == 0)
        {
          strm.Position = position = 0;
          isEOFReached = false;
          bytesLeftOffset = 0;
          bytesLeftCount = 0;
        }
        else throw new Exception("Can't change possition in Base64Reader.");
      }
    }

    public override void Flush() //Does nothing...
    {
    }

    bool isEOFReached = false;
    char[] charReadBlock = null;
    byte[] bytesLeft = null;
    int bytesLeftOffset = 0, bytesLeftCount = 0;

    public override int Read(byte[] buffer, int offset, int count)
    {
      if (isEOFReached || count < 1) return 0;
      int res = 0;

      // Bytes decoded by an earlier call but not yet handed out must go first to keep the output
      // in order.
      if (bytesLeftCount > 0)
      {
        int bytesToCopy = Math.Min(bytesLeftCount, count);
        Buffer.BlockCopy(bytesLeft, bytesLeftOffset, buffer, offset, bytesToCopy);
        offset += bytesToCopy;
        count -= bytesToCopy;
        res += bytesToCopy;
        position += bytesToCopy;
        // The leftover bytes filled the caller's request, so nothing more is read from the source
        // this time.
        if (bytesToCopy < bytesLeftCount)
        {
          bytesLeftCount -= bytesToCopy;
          bytesLeftOffset += bytesToCopy;
          return res;
        }
        else
        {
          bytesLeftOffset = 0;
          bytesLeftCount = 0;
        }
      }

      if (count < 1) return res;

      // The request is rounded up to a multiple of 3 bytes, which is a whole number of 4-char
      // groups: count 10 becomes 12 bytes, which is 16 chars.
      int charsSize = count;
      if (count % 3 > 0) charsSize += 3 - count % 3;
      int charsToRead = charsSize * 4 / 3;
      int readChars = 0;

      byte[] data = null;
      if (tr == null)
      {
        data = new byte[charsToRead];
        // Stream.Read may return fewer chars than asked for, so it is called until the block is
        // full or the stream ends; only the final block can be short.
        readChars = strm.Read(data, 0, charsToRead);
        for (int n; readChars < charsToRead && (n = strm.Read(data, readChars, charsToRead - readChars)) > 0;) readChars += n;
        if (readChars > 0)
        {
          charReadBlock = System.Text.Encoding.ASCII.GetChars(data, 0, readChars);
          data = Convert.FromBase64CharArray(charReadBlock, 0, readChars);
          readChars = data.Length;
        }
      }
      else
      {
        // The char buffer is reused and only grows, so reads of similar size do not allocate
        // again.
        if (charReadBlock == null || charReadBlock.Length < charsToRead) charReadBlock = new char[charsToRead];
        // ReadBlock keeps reading until it has charsToRead chars or the text ends, so only the
        // final block can be short.
        readChars = tr.ReadBlock(charReadBlock, 0, charsToRead);
        if (readChars > 0)
        {
          data = Convert.FromBase64CharArray(charReadBlock, 0, readChars);
          readChars = data.Length;
        }
      }

      if (readChars > 0)
      {
        // Rounding up in bytes can decode up to 2 bytes more than were asked for; the surplus goes
        // into bytesLeft.
        readChars = Math.Min(data.Length, count);
        Buffer.BlockCopy(data, 0, buffer, offset, readChars);
        res += readChars;
        position += readChars;
        if (data.Length > readChars)
        {
          // After the leftover bytes were fully used, the surplus just replaces the buffer
          // contents from offset 0.
          if (bytesLeftCount == 0)
          {
            bytesLeftCount = data.Length - readChars;
            bytesLeftOffset = 0;
            if (bytesLeft == null || bytesLeft.Length < bytesLeftCount) bytesLeft = new byte[bytesLeftCount];
            Buffer.BlockCopy(data, readChars, bytesLeft, 0, bytesLeftCount);
          }
          else
          {
            int bytesToCopy = data.Length - readChars;
            int newLen = bytesLeftOffset + bytesLeftCount + bytesToCopy;
            // New surplus is appended after the unread leftover bytes; the buffer grows only when
            // the end would run past it.
            if (bytesLeft.Length < newLen)
            {
              byte[] newBuf = new byte[newLen];
              Buffer.BlockCopy(bytesLeft, bytesLeftOffset, newBuf, 0, bytesLeftCount);
              Buffer.BlockCopy(data, readChars, newBuf, bytesLeftCount, bytesToCopy);
              bytesLeft = newBuf;
              bytesLeftOffset = 0;
              bytesLeftCount += bytesToCopy;
            }
            else
            {
              Buffer.BlockCopy(data, readChars, bytesLeft, bytesLeftOffset + bytesLeftCount, bytesToCopy);
              bytesLeftCount += bytesToCopy;
            }
          }
        }
      }
      else isEOFReached = true;

      return res;
    }

    private T[] getSubArray<T>(T[] src, int offset, int length)
    {
      T[] res = new T[length];
      // BlockCopy works on primitive arrays only, so other element types go through Array.Copy.
      if (typeof(T) == typeof(byte)) Buffer.BlockCopy(src, offset, res, 0, length);
      else Array.Copy(src, offset, res, 0, length);
      return res;
    }

    public override long Seek(long offset, SeekOrigin origin) { throw new Exception("Can't seek in Base64Reader."); }

    public override void SetLength(long value) { throw new Exception("Can't change length of Base64Reader."); }

    public override void Write(byte[] buffer, int offset, int count) { throw new Exception("Can't write into Base64Reader."); }

    protected override void Dispose(bool disposing)
    {
      // Both sources are disposed only when ownership was passed in; otherwise the caller keeps
      // them open.
      if (trDisposable)
      {
        if (tr != null)
        {
          tr.Dispose();
          tr = null;
        }
        if (strm != null)
        {
          strm.Dispose();
          strm = null;
        }
      }
      base.Dispose(disposing);
    }

    #endregion Stream Methods
  }
}
