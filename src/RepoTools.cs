/*
 * Packs parameter lists and temp pools into byte blobs through BlobContainer, keyed by a data
 * seed, and unpacks them again. Parameter lists go through DataContractSerializer into UTF-8 XML
 * text before wrapping, and reads reverse the same steps. Single objects use SerializeBin and
 * DeserializeBin, which add encryption only when the seed is non-empty. Several temp pools can
 * share one temp element: each pool is wrapped on its own, then the dictionary of byte arrays is
 * written with BinaryFormatter and read back through MultiBlobBinder. BlobWrapper keeps one seed
 * and container format and applies them per call.
 */
using ContSelfAdapt;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;

namespace Repository
{
    public static class RepoTools
    {
        /// <summary>
        /// Adopts the Formatting of the Layout Id's
        /// </summary>
        /// <param name="list">The list with Layout candidates.</param>
        /// <param name="format">The format to use, e.g. "N" or "D"</param>
        /// <returns>The same list with reformatted Layout Id's.</returns>
        public static List<ILayoutCandidateListElement> FormatLayoutIdGuids(List<ILayoutCandidateListElement> list, string format)
        {
            // Each element is changed in place and the same list is returned; "N" gives 32 digits
            // without hyphens. Guid.Parse throws FormatException on the first id that is not a
            // GUID, and earlier ids stay reformatted.
            foreach (ILayoutCandidateListElement e in list)
            {
                e.LayoutID = Guid.Parse(e.LayoutID).ToString(format);
            }

            return list;
        }

        /// <summary>
        /// Guids are usually of the form: 35fe7344-8bcf-482e-8368-980468a03c47.
        /// In some cases also this form is used: 35fe7344-8bcf-482e-8368-980468a03c47-[number]
        /// This function checks for the short form.
        /// </summary>
        /// <param name="s"></param>
        /// <returns>true if the string has the short form</returns>
        public static bool IsShortGuid(string s)
        {
            // Checks only length and hyphen positions, not hex digits: a 36-character id with
            // hyphens at index 8, 13, 18 and 23 passes, while the same id with a "-12" suffix has
            // length 39 and fails.
            return (s != null) && (s.Length == 36) &&
                (s[8] == '-') && (s[13] == '-') && (s[18] == '-') && (s[23] == '-');
        }

        private static XmlDictionaryReader CreateXmlDictReaderWithMaxQuotas(Stream inputStream)
        {
            // Both quotas are raised to Int32.MaxValue so reading large parameter lists does not
            // fail on the default reader limits for string content and array length.
            XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
            quotas.MaxStringContentLength = Int32.MaxValue;
            quotas.MaxArrayLength = Int32.MaxValue;
            return XmlDictionaryReader.CreateTextReader(inputStream, Encoding.UTF8, quotas, null);
        }

        private static XmlDictionaryWriter CreateXmlDictWriterWithMaxQuotas(Stream outputStream)
        {
            // Writes UTF-8 text, matching the encoding the reader expects.
            return XmlDictionaryWriter.CreateTextWriter(outputStream, Encoding.UTF8);
        }

        public static List<FB_Param> BuildParList(IModelBlobElement el, List<FB_Param> ignoredParameter, string DataSeed)
        {
            return ExtractParList(el, DataSeed);
        }

        public static List<FB_Param> ExtractParList(IModelBlobElement el, string DataSeed)
        {
            // Both a null value and an empty array yield an empty list, the latter through
            // BlobToList.
            return (el.Value == null) ? new List<FB_Param>() : BlobToList<FB_Param>(el.Value, DataSeed);
        }

        /// <summary>
        /// Extracts the contained parameter list, adds the parsToAppend list to it and
        /// packs that all together into the model element.
        /// </summary>
        /// <param name="el"></param>
        /// <param name="parsToAppend"></param>
        /// <param name="distinct">If true, then items in parsToAppend list are not added, if they already exist in the contained list.</param>
        /// <returns>The result list</returns>
        public static List<FB_Param> AddParList(IModelBlobElement el, List<FB_Param> parsToAppend, bool distinct, string DataSeed)
        {
            List<FB_Param> existing = null;

            try
            {
                // A blob that cannot be unwrapped or deserialized fails the call and is left as it
                // is, so stored parameters are never overwritten.
                existing = (el.Value == null) ? new List<FB_Param>() : BlobToList<FB_Param>(el.Value, DataSeed);
            }
            catch (Exception e)
            {
                throw new IOException("RepoTools.AddParList: Failed to read the stored parameters. Wrong data seed? ", e);
            }

            // The append list is copied so RemoveAll below does not change the caller's list; null
            // or empty input leaves nothing to add.
            List<FB_Param> toAdd = ((parsToAppend == null) || (parsToAppend.Count == 0)) ? new List<FB_Param>() : new List<FB_Param>(parsToAppend);
            if (distinct)
            {
                // An item is dropped when it equals an existing item by == or shares its O_Id; for
                // example, appending ids 2 and 5 to stored ids 1 and 2 adds only 5. Duplicates
                // within the append list itself are kept.
                toAdd.RemoveAll(x => existing.Any(y => y == x || y.O_Id == x.O_Id));
            }
            if (toAdd.Count > 0)
            {
                existing.AddRange(toAdd);
                // The merged list is packed into el.Value, so the stored blob holds old and new
                // items, as the returned list does. With nothing to add, el.Value is left untouched.
                el.Value = ListToBlob<FB_Param>(existing, true, DataSeed);
            }

            return existing;
        }

        public static List<T> BlobToList<T>(byte[] blob, string DataSeed)
        {
            List<T> pars = null;
            // A null or empty blob skips unwrapping and yields an empty list, as does a stream
            // that deserializes to null, so callers never get null.
            if ((blob != null) && (blob.Length > 0))
            {
                using (BlobContainer bc = new BlobContainer(DataSeed))
                using (Stream s = bc.Unwrap<byte[], Stream>(blob))
                {
                    // The unwrapped stream is rewound so the serializer reads from its first byte.
                    s.Position = 0;
                    using (XmlDictionaryReader xdr = RepoTools.CreateXmlDictReaderWithMaxQuotas(s))
                    {
                        DataContractSerializer dsc = new DataContractSerializer(typeof(List<T>));
                        pars = (List<T>)dsc.ReadObject(xdr);
                    }
                }
            }

            return pars ?? new List<T>();
        }

        public static byte[] ListToBlob<T>(List<T> pars, bool compressed, string DataSeed)
        {
            // A null or empty list gives null, not an empty blob; so removing every field in
            // RemoveModelFields leaves mb.Value null, which ExtractParList reads back as an empty
            // list.
            if ((pars != null) && (pars.Count > 0))
            {
                using (MemoryBlocksStream ms = new MemoryBlocksStream())
                using (BlobContainer bc = new BlobContainer(DataSeed))
                {
                    // The writer is disposed before rewinding so its buffered XML is flushed into
                    // ms; wrapping before that could miss the tail of the document.
                    using (XmlDictionaryWriter xdw = RepoTools.CreateXmlDictWriterWithMaxQuotas(ms))
                    {
                        new DataContractSerializer(typeof(List<T>)).WriteObject(xdw, pars);
                    }

                    ms.Position = 0;
                    // Compression follows the caller's flag, and the encryption flag is set only
                    // when DataSeed is non-empty.
                    return bc.Wrap<Stream, byte[]>(ms, BlobContainerExt.FromCompressEncryptFlags(compressed, !String.IsNullOrEmpty(DataSeed)), false, null);
                }

            }

            return null;
        }

        public static bool IsGZip(byte[] blob)
        {
            // Tests the two gzip magic bytes 0x1F 0x8B and requires at least ten bytes, the size
            // of a gzip header.
            return (blob != null) && (blob.Length > 9) && (blob[0] == 31) && (blob[1] == 139);
        }

        public static byte[] SerializeBin<T>(T Data, string DataSeed)
        {
            DataContractSerializer dsc = new DataContractSerializer(typeof(T));
            using (MemoryBlocksStream ms = new MemoryBlocksStream())
            {
                dsc.WriteObject(ms, Data);
                ms.Position = 0;
                using (BlobContainer bc = new BlobContainer(DataSeed))
                {
                    // Unlike ListToBlob, the object is written straight to the stream in the
                    // serializer's default XML form, and compression is always on; encryption is
                    // added when DataSeed is non-empty.
                    return bc.Wrap<Stream, byte[]>(ms, String.IsNullOrEmpty(DataSeed) ? BlobContainerFormat.COMPRESSED : BlobContainerFormat.COMPRESSED_ENCRYPTED, false, null);
                };
            }
        }

        public static T DeserializeBin<T>(byte[] compressedSerializedData, string DataSeed)
        {
            using (BlobContainer bc = new BlobContainer(DataSeed))
            using (Stream istr = bc.Unwrap<byte[], Stream>(compressedSerializedData))
            {
                // Rewound before reading, as in BlobToList; the seed is expected to match the one
                // given to SerializeBin.
                istr.Position = 0;
                DataContractSerializer dsc = new DataContractSerializer(typeof(T));
                return (T)dsc.ReadObject(istr);
            }
        }

        public static FB_TempPool BuildTempList(TempBlobElement el, string DataSeed)
        {
            return BuildTempList(el.Value, DataSeed);
        }
        public static FB_TempPool BuildTempList(byte[] Blob, string DataSeed)
        {
            // A missing or empty blob yields null rather than an empty pool, so callers need a
            // null check.
            if ((Blob == null) || (Blob.Length == 0))
                return null;

            return DeserializeBin<FB_TempPool>(Blob, DataSeed);
        }

        public static byte[] TempPoolToBlob(FB_TempPool temp, string DataSeed)
        {
            return SerializeBin(temp, DataSeed);
        }

        public static void AddMultiBlob(string key,
            IEnumerable<KeyValuePair<TmpDataType, FB_TempPool>> tpDict,
            List<TempBlobElement> BlobList, string DataSeed)
        {
            // Each pool is serialized and wrapped separately before the outer BinaryFormatter
            // pass, so the blob holds two layers; duplicate keys in tpDict make ToDictionary throw
            // ArgumentException.
            Dictionary<TmpDataType, byte[]> d = tpDict.ToDictionary(g => g.Key, g => SerializeBin(g.Value, DataSeed));

            byte[] bb;
            IFormatter formatter = new BinaryFormatter();

            using (var memStream = new MemoryStream())
            {
                formatter.Serialize(memStream, d);
                bb = memStream.ToArray();
            }

            // The element is appended to the caller's list; an existing element with the same key
            // is not replaced.
            BlobList.Add(new TempBlobElement() { Key = key, Value = bb });
        }

        public static Dictionary<TmpDataType, FB_TempPool> MultiBlobToTempBlob(TempBlobElement tempBlob, string DataSeed)
        {
            using (MemoryStream memStream = new MemoryStream(tempBlob.Value))
            {
                IFormatter formatter = new BinaryFormatter();
                // The binder is set before Deserialize so every type named in the stream goes
                // through MultiBlobBinder.
                formatter.Binder = new MultiBlobBinder();
                var t = (Dictionary<TmpDataType, byte[]>)formatter.Deserialize(memStream);
                // Each inner byte array is unwrapped with the same seed, reversing AddMultiBlob.
                return t.ToDictionary(k => k.Key, v => DeserializeBin<FB_TempPool>(v.Value, DataSeed));
            }
        }

        public static string[] GetModelFieldNames(IModelBlobElement mb, string DataSeed)
        {
            // Field names are the Key2 values, in stored order and including duplicates.
            return ExtractParList(mb, DataSeed).Select(p => p.Key2).ToArray();
        }

        public static void RemoveModelFields(IModelBlobElement mb, string DataSeed, params string[] fieldNameToDelete)
        {
            List<FB_Param> l = ExtractParList(mb, DataSeed);
            // Every parameter whose Key2 is listed is removed, and the remaining list is packed
            // compressed back into mb.Value.
            l = l.Where(p => !fieldNameToDelete.Contains(p.Key2)).ToList();
            mb.Value = ListToBlob<FB_Param>(l, true, DataSeed);
        }

        /// <summary>
        /// Only lets the types of a multi blob dictionary pass deserialization.
        /// </summary>
        internal sealed class MultiBlobBinder : SerializationBinder
        {
            /// <summary>
            /// Generic type definitions that may appear in the dictionary graph, matched by full
            /// name.
            /// </summary>
            private static readonly string[] AllowedGenericTypes =
            {
                "System.Collections.Generic.Dictionary`2",
                "System.Collections.Generic.KeyValuePair`2",
                "System.Collections.Generic.ObjectEqualityComparer`1",
                "System.Collections.Generic.EnumEqualityComparer`1",
                "System.Collections.Generic.GenericEqualityComparer`1"
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // TmpDataType is matched by name alone, before any type lookup.
                if (typeName == typeof(TmpDataType).FullName)
                    return typeof(TmpDataType);

                // Other names are resolved without throwing; an unresolved or refused type ends
                // deserialization with SerializationException.
                Type t = Type.GetType(typeName + ", " + assemblyName, false);
                if ((t != null) && IsAllowed(t))
                    return t;

                throw new SerializationException("Type not allowed in temp blob: " + typeName);
            }

            private static bool IsAllowed(Type t)
            {
                // Arrays are judged by element type and generics by definition and every argument,
                // so Dictionary<TmpDataType, byte[]> passes: Dictionary`2 is listed, TmpDataType
                // is allowed, and byte[] reduces to byte. A Dictionary<string, byte[]> is refused
                // because string fails.
                if (t.IsArray)
                    return IsAllowed(t.GetElementType());
                if (t.IsGenericType)
                    return (t.Assembly == typeof(object).Assembly) &&
                        AllowedGenericTypes.Contains(t.GetGenericTypeDefinition().FullName) &&
                        t.GetGenericArguments().All(IsAllowed);
                return (t == typeof(TmpDataType)) || (t == typeof(byte));
            }
        }

    }
    /// <summary>
    /// Holds one seed and container format and applies them to every wrap and unwrap, each method
    /// creating and disposing its own BlobContainer; the constructor overwrites both property
    /// defaults.
    /// </summary>
    public class BlobWrapper
    {
        public string ObfDataSeed { get; set; } = string.Empty;
        public BlobContainerFormat BlobContainerFormat { get; set; } = BlobContainerFormat.COMPRESSED_ENCRYPTED;
        public BlobWrapper(string obfDataSeed, BlobContainerFormat blobContainerFormat)
        {
            this.BlobContainerFormat = blobContainerFormat;
            this.ObfDataSeed = obfDataSeed;
        }
        public byte[] WrapByteToByte(byte[] blob)
        {
            byte[] rtrn = null;
            using (var bc = new BlobContainer(this.ObfDataSeed))
            {
                rtrn = bc.Wrap<byte[], byte[]>(blob, this.BlobContainerFormat, true, null);
            }
            return rtrn;
        }
        public byte[] UnwrapStringToByte(string s)
        {
            byte[] rtrn = null;
            using (var bc = new BlobContainer(this.ObfDataSeed))
            {
                rtrn = bc.Unwrap<string, byte[]>(s);
            }
            return rtrn;
        }
        public byte[] UnwrapByteToByte(byte[] blob)
        {
            byte[] rtrn = null;
            using (var bc = new BlobContainer(this.ObfDataSeed))
            {
                rtrn = bc.Unwrap<byte[], byte[]>(blob);
            }
            return rtrn;
        }
        /// <summary>
        /// A call with only the blob binds to the one-parameter overload, since C# prefers the
        /// candidate needing no default arguments; a two-argument call binds here.
        /// </summary>
        public byte[] UnwrapByteToByte(byte[] blob, bool returnAsBase64Wrapped = false)
        {
            byte[] rtrn = null;
            using (var bc = new BlobContainer(this.ObfDataSeed))
            {
                rtrn = bc.Unwrap<byte[], byte[]>(blob, returnAsBase64Wrapped);
            }
            return rtrn;
        }
        public byte[] UnwrapByteToByte(byte[] blob, bool returnAsBase64Wrapped = false, System.IO.Stream outputStreamOptional = null)
        {
            byte[] rtrn = null;
            using (var bc = new BlobContainer(this.ObfDataSeed))
            {
                rtrn = bc.Unwrap<byte[], byte[]>(blob, returnAsBase64Wrapped, outputStreamOptional);
            }
            return rtrn;
        }
        public string WrapByteToString(byte[] blob)
        {
            string rtrn = null;
            using (var bc = new BlobContainer(this.ObfDataSeed))
            {
                rtrn = bc.Wrap<byte[], string>(blob, this.BlobContainerFormat, true, null);
            }
            return rtrn;
        }
        public string UnwrapStringToString(string s)
        {
            string rtrn = null;
            using (var bc = new BlobContainer(this.ObfDataSeed))
            {
                // The string result is unwrapped with the flag on when the format is compressed or
                // encrypted, the same rule GetSnapShotData uses.
                bool zipIt = (this.BlobContainerFormat.IsCommpressed()) || (this.BlobContainerFormat.IsEncrypted());
                rtrn = bc.Unwrap<string, string>(s, zipIt);
            }
            return rtrn;
        }
        public byte[] UnwrapStringToByte(string s, bool returnAsBase64Wrapped = false, System.IO.Stream outputStreamOptional = null)
        {
            byte[] rtrn = null;
            using (var bc = new BlobContainer(this.ObfDataSeed))
            {
                rtrn = bc.Unwrap<string, byte[]>(s, returnAsBase64Wrapped, outputStreamOptional);
            }
            return rtrn;
        }
        /// <summary>
        /// As with UnwrapByteToByte, a two-argument call binds here and a one-argument call binds
        /// to the one-parameter overload.
        /// </summary>
        public byte[] UnwrapStringToByte(string s, bool returnAsBase64Wrapped = false)
        {
            byte[] rtrn = null;
            using (var bc = new BlobContainer(this.ObfDataSeed))
            {
                rtrn = bc.Unwrap<string, byte[]>(s, returnAsBase64Wrapped);
            }
            return rtrn;
        }
    }
}
