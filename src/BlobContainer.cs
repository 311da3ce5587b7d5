/*
 * Packs data into a container that may be gzip-compressed, AES-encrypted or both, and optionally
 * Base64-encoded, and unpacks it again. Wrap writes a 9-byte ASCII marker before encrypted
 * payloads, while compressed-only output carries no marker and is recognised by its gzip header
 * instead. Detect inspects the leading bytes or characters of a string, byte array or seekable
 * stream and reports the format, whether a marker was found and whether the data is Base64 text.
 * Unwrap relies on that result to pick a Base64 or plain reader, skip the marker and choose the
 * decryption and decompression chain. Key and IV are derived once per instance from a seed, so
 * data wrapped by one instance unwraps only with an instance built from the same seed; the copy
 * buffer and crypto transforms are per-instance state shared by every call.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Repository {
    /// <summary>
    /// Result of Detect: BM_FOUND is set only when one of the three 9-byte markers matched, raw or
    /// Base64-encoded, and BASE64 when the data was judged to be Base64 text; Unwrap uses the first
    /// to skip the marker and the second to choose a Base64 reader.
    /// </summary>
    public struct BlobContainerDetectionResult {
        public BlobContainerFormat Format;
        public bool BM_FOUND, BASE64;

        public BlobContainerDetectionResult(BlobContainerFormat f, bool byteMarkFound, bool isBase64) { this.Format = f; this.BM_FOUND = byteMarkFound; this.BASE64 = isBase64; }

        public bool IsEncrypted { get { return this.Format.IsEncrypted(); } }
        public bool IsCompressed { get { return this.Format.IsCommpressed(); } }
    }

    /// <summary>
    /// COMPRESSED_ENCRYPTED counts as both compressed and encrypted, so IsCommpressed and
    /// IsEncrypted each accept two of the four formats.
    /// </summary>
    public static class BlobContainerExt {
        public static bool IsCommpressed(this BlobContainerFormat f) { return f == BlobContainerFormat.COMPRESSED || f == BlobContainerFormat.COMPRESSED_ENCRYPTED; }
        public static bool IsEncrypted(this BlobContainerFormat f) { return f == BlobContainerFormat.ENCRYPTED || f == BlobContainerFormat.COMPRESSED_ENCRYPTED; }

        /// <summary>
        /// Maps the two flags onto the four formats; for example (true, false) gives COMPRESSED and
        /// (false, false) gives AS_IS.
        /// </summary>
        public static BlobContainerFormat FromCompressEncryptFlags(bool compress, bool encrypt) {
            if (compress && encrypt)
                return BlobContainerFormat.COMPRESSED_ENCRYPTED;
            else if (compress)
                return BlobContainerFormat.COMPRESSED;
            else if (encrypt)
                return BlobContainerFormat.ENCRYPTED;
            else
                return BlobContainerFormat.AS_IS;
        }
    }

    public class BlobContainer : IDisposable {
        /// <summary>
        /// Every marker below is nine ASCII characters, so BM_LENGTH is both the count Wrap writes
        /// and the count Unwrap reads past.
        /// </summary>
        public static readonly int BM_LENGTH = 9;
        public static readonly string ENCRYPTED_ONLY = "!OT-ENCR:";
        public static readonly string COMPRESSED_ONLY = "!OT-GZIP:";
        public static readonly string COMPRESSED_ENCRYPTED = "!OT-ENGZ:";
        public static readonly byte[] ENCRYPTED_ONLY_BM = Encoding.ASCII.GetBytes(ENCRYPTED_ONLY);
        /// <summary>
        /// Nine bytes are a multiple of three, so their Base64 form is exactly twelve characters
        /// with no '=' padding and depends on nothing after them; Base64 text of a marker followed
        /// by any payload therefore starts with this same prefix, which is what Detect matches.
        /// </summary>
        public static readonly string ENCRYPTED_ONLY_ST64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(ENCRYPTED_ONLY));
        public static readonly byte[] ENCRYPTED_ONLY_BS64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.ASCII.GetBytes(ENCRYPTED_ONLY)));
        public static readonly byte[] COMPRESSED_ONLY_BM = Encoding.ASCII.GetBytes(COMPRESSED_ONLY);
        public static readonly string COMPRESSED_ONLY_ST64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(COMPRESSED_ONLY));
        public static readonly byte[] COMPRESSED_ONLY_BS64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.ASCII.GetBytes(COMPRESSED_ONLY)));
        public static readonly byte[] COMPRESSED_ENCRYPTED_BM = Encoding.ASCII.GetBytes(COMPRESSED_ENCRYPTED);
        public static readonly string COMPRESSED_ENCRYPTED_ST64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(COMPRESSED_ENCRYPTED));
        public static readonly byte[] COMPRESSED_ENCRYPTED_BS64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.ASCII.GetBytes(COMPRESSED_ENCRYPTED)));

        /// <summary>
        /// Matches the start of the Base64 text of a gzip stream, whose leading bytes are the
        /// header that IsGZip checks in raw form.
        /// </summary>
        public static readonly byte[] GZBASE64_BM = new byte[] { 0x48, 0x34, 0x73, 0x49 }; // "H4sI";

        SymmetricAlgorithm alg = Aes.Create();
        /// <summary>
        /// Until the constructor runs, these 16 bytes serve as the salt for key derivation; the
        /// constructor then overwrites the field with derived bytes, so the IV actually used comes
        /// from the seed.
        /// </summary>
        byte[] iv = new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Created lazily by GetEncryptor and GetDecryptor, reused by every later CryptoStream and
        /// released in Dispose.
        /// </summary>
        ICryptoTransform encr, decr;
        readonly byte[] key;

        /// <summary>
        /// Copy buffer of bufferSize bytes, allocated by the first Wrap or Unwrap and shared by all
        /// later calls on the instance.
        /// </summary>
        byte[] buffer;

        const string seed = "<obfuscation-seed-placeholder>";
        const int bufferSize = 16 * 1024;

        /// <summary>
        /// Derives key and IV from the caller's seed joined with the built-in constant, or from the
        /// constant alone when the argument is null or empty. Both come from one generator in
        /// sequence, so with the default AES sizes the first 32 bytes become the key and the next
        /// 16 the IV; swapping these two calls would change both values and stop earlier output
        /// from decrypting.
        /// </summary>
        public BlobContainer(string obfuscationKeySeed) {
            using (Rfc2898DeriveBytes kg = new Rfc2898DeriveBytes(string.IsNullOrEmpty(obfuscationKeySeed) ? seed : obfuscationKeySeed + seed, this.iv)) {
                this.key = kg.GetBytes(this.alg.KeySize / 8);
                this.iv = kg.GetBytes(this.alg.BlockSize / 8);
            }
            // ISO10126 fills the final block with random bytes and a length byte; it is set before
            // any transform is created, so both directions use it.
            this.alg.Padding = PaddingMode.ISO10126;
        }

        /// <summary>
        /// Both helpers run a full Detect, so a non-seekable stream throws, and a readable seekable
        /// one is left at its original position.
        /// </summary>
        public static bool IsEncrypted<DATA>(DATA data) where DATA : class { return Detect<DATA>(data).IsEncrypted; }
        public static bool IsCompressed<DATA>(DATA data) where DATA : class { return Detect<DATA>(data).IsCompressed; }

        /// <summary>
        /// Checks only that bytes in [start, min(start + maxLenToCheck, Length)) belong to the
        /// Base64 alphabet, not padding placement or total length; an empty range returns true. For
        /// a 10-byte array with the defaults, all 10 bytes are checked.
        /// </summary>
        public static bool IsBase64Array(byte[] data, int start = 0, int maxLenToCheck = bufferSize) {
            int maxLen = Math.Min(maxLenToCheck + start, data.Length);
            for (int x = start; x < maxLen; x++) {
                var c = data[x];
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=')) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Same alphabet test as IsBase64Array, applied to the characters of a string.
        /// </summary>
        public static bool IsBase64String(string data, int start = 0, int maxLenToCheck = bufferSize) {
            int maxLen = Math.Min(maxLenToCheck + start, data.Length);
            for (int x = start; x < maxLen; x++) {
                var c = data[x];
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=')) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Null yields AS_IS with both flags false. Strings are matched only against the Base64
        /// forms of the markers and the Base64 gzip prefix, never against the raw markers.
        /// </summary>
        public static BlobContainerDetectionResult Detect<DATA>(DATA data) where DATA : class {

            if (data == null) { return new BlobContainerDetectionResult(BlobContainerFormat.AS_IS, false, false); }

            if (data is string) {
                var src = data as string;

                if (src.StartsWith(ENCRYPTED_ONLY_ST64)) { return new BlobContainerDetectionResult(BlobContainerFormat.ENCRYPTED, true, true); }
                if (src.StartsWith(COMPRESSED_ENCRYPTED_ST64)) { return new BlobContainerDetectionResult(BlobContainerFormat.COMPRESSED_ENCRYPTED, true, true); }
                if (src.StartsWith(COMPRESSED_ONLY_ST64)) { return new BlobContainerDetectionResult(BlobContainerFormat.COMPRESSED, true, true); }
                if (IsGZipBase64(src)) { return new BlobContainerDetectionResult(BlobContainerFormat.COMPRESSED, false, true); }

                // Only the first bufferSize characters are tested, so a long string whose opening
                // characters all fall in the Base64 alphabet is reported as Base64.
                return new BlobContainerDetectionResult(BlobContainerFormat.AS_IS, false, IsBase64String(src, 0, bufferSize));
            }

            byte[] source = null;
            int len = 0;

            if (data is Stream) {
                var input = data as Stream;

                // At most bufferSize bytes are peeked and the position is restored, so the caller
                // or Unwrap reads the stream from where it started.
                if (input.CanSeek && input.CanRead) {
                    long st = input.Position;
                    source = new byte[bufferSize];
                    len = input.Read(source, 0, bufferSize);
                    input.Position = st;
                } else {
                    throw new IOException("BlobContainer.Detect: Can not determine source data format, because source is non-seekable or non-readable stream.");
                }
            } else if (data is byte[]) {
                source = data as byte[];
                len = source.Length;
            } else {
                throw new ArgumentException("BlobContainer.Detect: Unexpetected data type - " + typeof(DATA).Name + ", expected byte[], string or Stream");
            }

            // Raw markers are tried before their Base64 forms, then the gzip header in raw and
            // Base64 form; if none matches, the result is AS_IS with BASE64 decided by the
            // alphabet test over the bytes read.
            if (source != null && len > 0) {
                if (dataStartsWith(source, ENCRYPTED_ONLY_BM)) { return new BlobContainerDetectionResult(BlobContainerFormat.ENCRYPTED, true, false); }
                if (dataStartsWith(source, COMPRESSED_ENCRYPTED_BM)) { return new BlobContainerDetectionResult(BlobContainerFormat.COMPRESSED_ENCRYPTED, true, false); }
                if (dataStartsWith(source, COMPRESSED_ONLY_BM)) { return new BlobContainerDetectionResult(BlobContainerFormat.COMPRESSED, true, false); }

                if (dataStartsWith(source, ENCRYPTED_ONLY_BS64)) { return new BlobContainerDetectionResult(BlobContainerFormat.ENCRYPTED, true, true); }
                if (dataStartsWith(source, COMPRESSED_ENCRYPTED_BS64)) { return new BlobContainerDetectionResult(BlobContainerFormat.COMPRESSED_ENCRYPTED, true, true); }
                if (dataStartsWith(source, COMPRESSED_ONLY_BS64)) { return new BlobContainerDetectionResult(BlobContainerFormat.COMPRESSED, true, true); }
                if (IsGZip(source)) { return new BlobContainerDetectionResult(BlobContainerFormat.COMPRESSED, false, false); }
                if (IsGZipBase64(source)) { return new BlobContainerDetectionResult(BlobContainerFormat.COMPRESSED, false, true); }

                return new BlobContainerDetectionResult(BlobContainerFormat.AS_IS, false, IsBase64Array(source, 0, len));
            }

            // Reached for an empty array or a stream with no bytes left to read.
            return new BlobContainerDetectionResult(BlobContainerFormat.AS_IS, false, false);

        }

        /// <summary>
        /// True when data holds at least start.Length bytes and its first start.Length bytes equal
        /// start; a null or shorter array gives false.
        /// </summary>
        static bool dataStartsWith(byte[] data, byte[] start) {
            if (data == null || data.Length < start.Length) { return false; }

            int len = Math.Min(data.Length, start.Length);
            for (int x = 0; x < len; x++) {
                if (data[x] != start[x]) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Shortcut that always compresses and adds encryption only when asked; it cannot produce
        /// AS_IS or ENCRYPTED-only output.
        /// </summary>
        public TO Wrap<FROM, TO>(FROM src, bool encrypt, bool asBase64Wrapped = true) where FROM : class where TO : class { return Wrap<FROM, TO>(src, encrypt ? BlobContainerFormat.COMPRESSED_ENCRYPTED : BlobContainerFormat.COMPRESSED, asBase64Wrapped, null); }

        /// <summary>
        /// Converts src into the chosen container format and returns it as string, byte[] or
        /// Stream. An unsupported source or target type throws ArgumentException before the try
        /// block, so it is not wrapped in IOException like later failures.
        /// </summary>
        public TO Wrap<FROM, TO>(FROM src, BlobContainerFormat format = BlobContainerFormat.COMPRESSED_ENCRYPTED, bool asBase64Wrapped = true, Stream outputStreamOptional = null) where FROM : class where TO : class {
            if (src == null) { return null; }
            if (!(src is string || src is byte[] || src is Stream) || !(typeof(TO) == typeof(string) || typeof(TO) == typeof(byte[]) || typeof(TO) == typeof(Stream))) { throw new ArgumentException("Only byte[] and string accepted as source and/or returning type!"); }
            int len = 0;

            buffer = buffer ?? new byte[bufferSize];
            // AS_IS without Base64 and without streams needs no copying: the value is returned as
            // is or converted with UTF-8.
            if (format == BlobContainerFormat.AS_IS && !asBase64Wrapped && !(src is Stream) && typeof(TO) != typeof(Stream)) {
                if (src is string) {
                    return typeof(TO) == typeof(string) ? (TO)(src as object) : (TO)((object)Encoding.UTF8.GetBytes(src as string));
                } else {
                    return typeof(TO) == typeof(byte[]) ? (TO)(src as object) : (TO)((object)Encoding.UTF8.GetString(src as byte[]));
                }
            }

            Stream input = null;
            Stream output = null;

            try {
                // A supplied outputStreamOptional receives the result and is not disposed here;
                // otherwise a Base64Writer or a MemoryBlocksStream collects it, depending on
                // asBase64Wrapped.
                Stream outputStream = outputStreamOptional ?? (asBase64Wrapped ? (Stream)new Base64Writer() : (Stream)new MemoryBlocksStream());
                output = outputStream;

                if (src is Stream) {
                    input = src as Stream;
                } else {
                    input = typeof(FROM) == typeof(string) ? (Stream)new LargeStringReader(src as string) : new MemoryStream(src as byte[]);
                }

                // Unencrypted output gets no marker; Detect later recognises compressed data by
                // its gzip header, and Unwrap then skips nothing.
                if (!format.IsEncrypted()) {
                    if (format.IsCommpressed()) {
                        // leaveOpen is true so output survives the GZipStream; disposing the
                        // GZipStream at the end of the using block writes the gzip trailer before
                        // the result is read out.
                        using (System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(output, CompressionLevel.Optimal, true)) {
                            while ((len = input.Read(buffer, 0, bufferSize)) > 0) {
                                zipStream.Write(buffer, 0, len);
                            }
                            zipStream.Flush();
                        }
                    } else {
                        while ((len = input.Read(buffer, 0, bufferSize)) > 0) {
                            output.Write(buffer, 0, len);
                        }
                    }

                    // For a Stream target the output stream itself is returned and the finally
                    // block leaves it open; otherwise its content is taken as Base64 text or
                    // bytes.
                    return typeof(TO) == typeof(Stream) ? (TO)(output as object)
                        : (asBase64Wrapped ? (typeof(TO) == typeof(string) ? (TO)((output as Base64Writer).ToStringWithRelease() as object) : (TO)((output as Base64Writer).ToByteArray() as object))
                        : (typeof(TO) == typeof(string) ? (TO)((output as MemoryBlocksStream).ToString() as object) : (TO)((output as MemoryBlocksStream).ToArray() as object)));
                }

                // The marker goes to output before the CryptoStream wraps it, so it stays
                // unencrypted and, with a Base64Writer, is encoded along with the rest, matching
                // the prefixes Detect looks for.
                if (format == BlobContainerFormat.ENCRYPTED) {
                    output.Write(ENCRYPTED_ONLY_BM, 0, BM_LENGTH);
                } else {
                    output.Write(COMPRESSED_ENCRYPTED_BM, 0, BM_LENGTH);
                }

                using (System.Security.Cryptography.CryptoStream cs = GetEncryptionStream(output)) {
                    if (format == BlobContainerFormat.COMPRESSED_ENCRYPTED) {
                        // The GZipStream is disposed before FlushFinalBlock so the gzip trailer is
                        // part of the encrypted data; only then does FlushFinalBlock pad and write
                        // the last cipher block.
                        using (System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(cs, CompressionLevel.Optimal, true)) {
                            while ((len = input.Read(buffer, 0, bufferSize)) > 0) {
                                zipStream.Write(buffer, 0, len);
                            }
                            zipStream.Flush();
                        }
                        cs.FlushFinalBlock();
                    } else {
                        while ((len = input.Read(buffer, 0, bufferSize)) > 0) {
                            cs.Write(buffer, 0, len);
                        }
                        cs.FlushFinalBlock();
                    }

                    return typeof(TO) == typeof(Stream) ? (TO)(output as object)
                    : (asBase64Wrapped ? (typeof(TO) == typeof(string) ? (TO)((output as Base64Writer).ToStringWithRelease() as object) : (TO)((output as Base64Writer).ToByteArray() as object))
                    : (typeof(TO) == typeof(string) ? (TO)((output as MemoryBlocksStream).ToString() as object) : (TO)((output as MemoryBlocksStream).ToArray() as object)));
                }

            } catch (Exception e) {
                // Every failure inside the try, including casts of the result, surfaces as
                // IOException with the original as inner exception.
                throw new IOException("BlobContainer.Wrap: Failed to wrap data. ", e);
            } finally {
                // Only streams this method created are disposed: the internal output when a value
                // rather than a Stream is returned, and the input when src was not a
                // caller-supplied Stream.
                if (typeof(TO) != typeof(Stream) && output != null && outputStreamOptional == null) {
                    output.Dispose();
                }
                if (!(src is Stream)) {
                    input.Dispose();
                }
            }
        }

        /// <summary>
        /// Reverses Wrap, taking the source format from Detect, so a Stream source must be seekable
        /// and readable or Detect throws before the try block. returnAsBase64Wrapped Base64-encodes
        /// the decoded result.
        /// </summary>
        public TO Unwrap<FROM, TO>(FROM src, bool returnAsBase64Wrapped = false, Stream outputStreamOptional = null) where FROM : class where TO : class {

            if (src == null) { return null; }
            if (!(src is string || src is byte[] || src is Stream) || !(typeof(TO) == typeof(string) || typeof(TO) == typeof(byte[]) || typeof(TO) == typeof(Stream))) { throw new ArgumentException("Only Stream, byte[] and string accepted as source and/or returning type!"); }

            int len = 0;
            buffer = buffer ?? new byte[bufferSize];
            var input_format = BlobContainer.Detect(src);
            var src_format = input_format.Format;

            Stream input = null;
            Stream output = null;

            try {
                Stream outputStream = outputStreamOptional ?? (returnAsBase64Wrapped ? (Stream)new Base64Writer() : (Stream)new MemoryBlocksStream());
                output = outputStream;

                if (src is Stream) {
                    // Base64 text is decoded while reading, so the marker and payload below are
                    // read as raw bytes.
                    input = input_format.BASE64 ? new Base64Reader(src as Stream, false) : src as Stream;
                } else {
                    input = input_format.BASE64
                        ? (src is string ? (Stream)new Base64Reader(src as string) : (Stream)new Base64Reader(src as byte[]))
                        : (src is string ? (Stream)new LargeStringReader(src as string) : (Stream)new MemoryBlocksStream(src as byte[]));
                }

                // After Base64 decoding each marker is nine bytes, so reading BM_LENGTH bytes
                // leaves input at the start of the ciphertext or gzip data; when no marker was
                // found, as for compressed-only data, nothing is skipped.
                if (input_format.BM_FOUND) { len = input.Read(buffer, 0, BM_LENGTH); }

                if (src_format == BlobContainerFormat.COMPRESSED_ENCRYPTED) {
                    // Decryption runs before decompression, the reverse of Wrap's order; the
                    // CryptoStream leaves input open.
                    using (System.Security.Cryptography.CryptoStream cs = GetDecryptionStream(input)) {
                        using (System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(cs, CompressionMode.Decompress)) {
                            while ((len = zipStream.Read(buffer, 0, bufferSize)) > 0) {
                                output.Write(buffer, 0, len);
                            }
                        }
                    }
                } else if (src_format == BlobContainerFormat.ENCRYPTED) {
                    using (System.Security.Cryptography.CryptoStream cs = GetDecryptionStream(input)) {
                        while ((len = cs.Read(buffer, 0, bufferSize)) > 0) {
                            output.Write(buffer, 0, len);
                        }
                    }
                } else if (src_format == BlobContainerFormat.COMPRESSED) {
                    // leaveOpen is true so a caller's source stream is not closed by the
                    // GZipStream.
                    using (System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(input, CompressionMode.Decompress, true)) {
                        while ((len = zipStream.Read(buffer, 0, bufferSize)) > 0) {
                            output.Write(buffer, 0, len);
                        }
                    }
                } else {
                    while ((len = input.Read(buffer, 0, bufferSize)) > 0) {
                        output.Write(buffer, 0, len);
                    }
                }

                // A string result is decoded from the output bytes as UTF-8.
                return typeof(TO) == typeof(Stream) ? (TO)(output as object)
                    : (returnAsBase64Wrapped ? (typeof(TO) == typeof(string) ? (TO)((output as Base64Writer).ToStringWithRelease() as object) : (TO)((output as Base64Writer).ToByteArray() as object))
                    : (typeof(TO) == typeof(string) ? (TO)(Encoding.UTF8.GetString((output as MemoryBlocksStream).ToArray()) as object) : (TO)((output as MemoryBlocksStream).ToArray() as object)));

            } catch (Exception e) {
                // Failures are rethrown as IOException; the message points at the seed because
                // only an instance built from the same seed derives the matching key and IV.
                throw new IOException("BlobContainer.Unwrap: Failed to unwrap data. Wrong data seed? ", e);
            } finally {
                if (typeof(TO) != typeof(Stream) && output != null && outputStreamOptional == null) {
                    output.Dispose();
                }
                if (!(src is Stream)) {
                    input.Dispose();
                }
            }
        }

        /// <summary>
        /// Transforms are built once with the instance's key and IV and reused for every
        /// CryptoStream.
        /// </summary>
        private ICryptoTransform GetEncryptor() { encr = encr ?? alg.CreateEncryptor(key, iv); return encr; }
        private ICryptoTransform GetDecryptor() { decr = decr ?? alg.CreateDecryptor(key, iv); return decr; }
        /// <summary>
        /// leaveOpen is true, so disposing the returned CryptoStream leaves the wrapped stream
        /// open.
        /// </summary>
        public CryptoStream GetEncryptionStream(Stream output) { return new CryptoStream(output, GetEncryptor(), CryptoStreamMode.Write, true); }
        public CryptoStream GetDecryptionStream(Stream input) { return new CryptoStream(input, GetDecryptor(), CryptoStreamMode.Read, true); }

        /// <summary>
        /// Requires at least 10 bytes, the size of the fixed gzip header, then checks the gzip
        /// magic bytes 1F 8B and compression method 8 (deflate).
        /// </summary>
        public static bool IsGZip(byte[] blob) { return blob != null && blob.Length > 9 && blob[0] == 0x1F && blob[1] == 0x8B && blob[2] == 0x08; }
        /// <summary>
        /// Strings are compared with the Base64 prefix directly; any other argument is cast with as
        /// to byte[], so a Stream reaches dataStartsWith as null and gives false.
        /// </summary>
        public static bool IsGZipBase64<FROM>(FROM blobGzB64) where FROM : class { return blobGzB64 is string ? (blobGzB64 as string).StartsWith("H4sI") : dataStartsWith(blobGzB64 as byte[], GZBASE64_BM); }

        /// <summary>
        /// Releases the transforms and the algorithm and drops the buffer; the fields are nulled so
        /// a second Dispose releases nothing more.
        /// </summary>
        public void Dispose() {
            if (encr != null) { encr.Dispose(); encr = null; }
            if (decr != null) { decr.Dispose(); decr = null; }
            if (alg != null) { alg.Dispose(); alg = null; }
            buffer = null;
        }
    }
}
