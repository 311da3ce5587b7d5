/*
 * Turns raw bytes written to it into Base64 text that is appended to a TextWriter or to a
 * MemoryBlocksStream. Write encodes only whole 3-byte groups and keeps the remaining one or two
 * bytes in paddingBytes for the next call. FinalizeWithPaddingChars encodes those held bytes with
 * '=' padding and marks the output as finished, so any later Write throws. Flush, ToString,
 * ToStringWithRelease, ToByteArray and Dispose each run that step first, so calling Flush also
 * ends the data. Text comes from Convert.ToBase64String unless the target is a MemoryBlocksStream
 * and UseCustomBase64Encoder is set, in which case base64AsASCIIBytes is used.
 */
using System;
using System.IO;
using System.Text;

namespace Repository
{
  /// <summary>
  /// This class should be used if one want to save data (any byte[] data array) as a base64 encoded string on fly.
  /// </summary>
  public class Base64Writer : Stream
  {
    /// <summary>
    /// ASCII codes of the Base64 alphabet, indexed by a 6-bit value from 0 to 63.
    /// </summary>
    private static readonly byte[] base64map = Encoding.ASCII.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");

    /// <summary>
    /// Has an effect only when the target is the MemoryBlocksStream, because every encode step
    /// checks tw first.
    /// </summary>
    public bool UseCustomBase64Encoder = false;
    private TextWriter tw = null;
    private MemoryBlocksStream mbs = null;
    private bool twDisposable = true;
    private bool finalPaddingWritten = false;
    /// <summary>
    /// Both count input bytes that have been encoded, not output characters; bytes still held in
    /// paddingBytes are not counted until finalization.
    /// </summary>
    private long bytePosition = 0, byteSize = 0;
    /// <summary>
    /// Holds up to two input bytes that do not yet fill a 3-byte group; paddingCounter says how
    /// many are valid.
    /// </summary>
    private byte[] paddingBytes = new byte[2] { 0, 0 };
    private int paddingCounter = 0;
    /// <summary>
    /// Scratch output reused by the custom encoder and replaced only when a larger one is needed.
    /// </summary>
    private byte[] b64Buffer = null;

    public Base64Writer(StreamWriter strm, bool disposable)
    {
      tw = strm;
      twDisposable = disposable;
    }

    public Base64Writer(StringWriter strw, bool disposable)
    {
      tw = strw;
      twDisposable = disposable;
    }

    public Base64Writer(StringBuilder sb)
    {
      tw = new StringWriter(sb);
      twDisposable = true; //Always remove strings!
    }

    public Base64Writer(MemoryBlocksStream ms, bool disposable)
    {
      mbs = ms;
      twDisposable = disposable;
    }

    public Base64Writer()
    {
      mbs = new MemoryBlocksStream();
      twDisposable = true; //Always remove MemoryBlocksStreams!
    }

    #region Stream Methods

    public override bool CanRead { get { return false; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return true; } }
    public override long Length { get { return byteSize; } }

    public override long Position
    {
      get { return bytePosition; }
      set { throw new Exception("Can't change position in Base64StreamWriter."); }
    }

    public override long Seek(long offset, SeekOrigin origin) { throw new Exception("Can't seek in Base64StreamWriter."); }
    public override int Read(byte[] buffer, int offset, int count) { throw new Exception("Can't read from Base64StreamWriter."); }
    public override void SetLength(long value) { throw new Exception("Can't change length of Base64StreamWriter."); }

    public override void Flush()
    {
      FinalizeWithPaddingChars();
      if (tw != null) tw.Flush();
    }

    private int base64AsASCIIBytes(byte[] bytes, int offset, int count, ref byte[] res)
    {
      // Each started group of three bytes yields four characters, so 5 bytes give 4 * ceil(5/3) =
      // 8; the returned length includes any '=' characters.
      int newLength = 4 * (int)Math.Ceiling((double)count / 3);
      int pos = 0;
      if (res == null || res.Length < newLength) res = new byte[newLength];
      int start = offset;
      int end = offset + count;
      int padCounter = 0;
      while (start < end)
      {
        byte oct1 = bytes[start++];
        byte oct2, oct3;
        // A group that ends after one byte gets two '=' characters and a group that ends after two
        // bytes gets one; missing bytes count as zero.
        if (start >= end)
        {
          oct2 = 0;
          oct3 = 0;
          padCounter = 2;
        }
        else
        {
          oct2 = bytes[start++];
          if (start >= end)
          {
            oct3 = 0;
            padCounter = 1;
          }
          else oct3 = bytes[start++];
        }
        // The 24 bits of the group are split into four 6-bit indices into base64map.
        byte oct1t64octet1 = (byte)(oct1 >> 2);
        byte oct1t64octet2 = (byte)(((oct1 & 3) << 4) | (oct2 >> 4));
        byte oct1t64octet3 = (byte)(((oct2 & 15) << 2) | (oct3 >> 6));
        byte oct1t64octet4 = (byte)(oct3 & 63);
        res[pos++] = base64map[oct1t64octet1];
        res[pos++] = base64map[oct1t64octet2];
        switch (padCounter)
        {
          case 0:
            res[pos++] = base64map[oct1t64octet3];
            res[pos++] = base64map[oct1t64octet4];
            break;
          case 1:
            res[pos++] = base64map[oct1t64octet3];
            res[pos++] = (byte)'=';
            break;
          case 2:
            res[pos++] = (byte)'=';
            res[pos++] = (byte)'=';
            break;
        }
      }
      return newLength;
    }

    private void FinalizeWithPaddingChars()
    {
      // Does nothing if no bytes are held, so repeated calls are harmless.
      if (paddingCounter > 0)
      {
        if (tw != null || !UseCustomBase64Encoder) writeStr(Convert.ToBase64String(paddingBytes, 0, paddingCounter));
        else
        {
          int actualBufferLength = base64AsASCIIBytes(paddingBytes, 0, paddingCounter, ref b64Buffer);
          mbs.Write(b64Buffer, 0, actualBufferLength);
        }
        bytePosition = (byteSize += paddingCounter);
        paddingCounter = 0;
        finalPaddingWritten = true;
      }
    }

    private void writeStr(string str)
    {
      if (tw != null) tw.Write(str);
      else
      {
        byte[] data = System.Text.Encoding.ASCII.GetBytes(str);
        mbs.Write(data, 0, data.Length);
      }
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      if (finalPaddingWritten) throw new Exception("Can't write into Base64 streams after the final padding is written!");

      // Fewer than three bytes in total cannot make a group, so they are only held; for example,
      // one held byte plus one new byte leaves two held.
      if (paddingCounter + count < 3)
      {
        Buffer.BlockCopy(buffer, offset, paddingBytes, paddingCounter, count);
        paddingCounter += count;
        return;
      }

      // For example, with one held byte and count 7, writeLength = 8 - 8 % 3 = 6: the held byte
      // and five new bytes are encoded, and the last two new bytes are held.
      if (paddingCounter > 0 || (paddingCounter + count) % 3 != 0)
      {
        int writeLength = (count + paddingCounter);
        writeLength -= writeLength % 3;
        byte[] newBuf = new byte[writeLength];
        // The old held bytes are copied into newBuf before lines below overwrite paddingBytes with
        // the new tail.
        if (paddingCounter > 0) newBuf[0] = paddingBytes[0];
        if (paddingCounter > 1) newBuf[1] = paddingBytes[1];
        Buffer.BlockCopy(buffer, offset, newBuf, paddingCounter, writeLength - paddingCounter);
        paddingCounter = count - (writeLength - paddingCounter);
        if (paddingCounter == 1) paddingBytes[0] = buffer[offset + count - 1];
        if (paddingCounter == 2)
        {
          paddingBytes[0] = buffer[offset + count - 2];
          paddingBytes[1] = buffer[offset + count - 1];
        }
        buffer = newBuf;
        offset = 0;
        count = writeLength;
      }

      //Finally, checked, that paddingCounter==0.
      if (tw != null || !UseCustomBase64Encoder) writeStr(Convert.ToBase64String(buffer, offset, count));
      else
      {
        int actualBufferLength = base64AsASCIIBytes(buffer, offset, count, ref b64Buffer);
        mbs.Write(b64Buffer, 0, actualBufferLength);
      }
      bytePosition = (byteSize += count);
    }

    public override string ToString()
    {
      FinalizeWithPaddingChars();
      if (tw != null) return tw.ToString();
      // The stored bytes are Base64 characters, so reading them as ASCII gives the text.
      return Encoding.ASCII.GetString(mbs.ToArray());
    }

    public string ToStringWithRelease()
    {
      FinalizeWithPaddingChars();
      if (tw != null)
      {
        // The text is read before dispose, which may release the writer it comes from.
        string res = tw.ToString();
        dispose();
        return res;
      }
      string res2 = Encoding.ASCII.GetString(mbs.ToArray());
      dispose();
      return res2;
    }

    public byte[] ToByteArray()
    {
      // Throws before the held bytes are finalized, so a failed call does not end the output.
      if (tw != null) throw new Exception("Can't build array out of TextWriter/StringWriter/StreamWriter. Please, use MemoryBlocksStream as a base.");
      FinalizeWithPaddingChars();
      return mbs.ToArray();
    }

    protected void dispose()
    {
      // A target that the caller still owns is left open.
      if (twDisposable)
      {
        if (tw != null)
        {
          tw.Dispose();
          tw = null;
        }
        if (mbs != null)
        {
          mbs.Dispose();
          mbs = null;
        }
      }
    }

    protected override void Dispose(bool disposing)
    {
      // Bytes still buffered for the last group are written before the target is released.
      FinalizeWithPaddingChars();
      dispose();
      base.Dispose(disposing);
    }

    #endregion Stream Methods
  }
}
