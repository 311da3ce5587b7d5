/*
 * Tests the repository helper library with xUnit. It covers blob wrapping in plain, compressed,
 * encrypted and base64 forms, and detecting that form from bytes, strings and streams. It also
 * covers the streaming base64 writer and reader, packing parameter lists and temp pools into
 * blobs, GUID remapping, list chunking extensions and XML serialization. Most tests share one
 * read-only payload and the seed "seed", so a blob made by one helper can be read back by another.
 * Each test builds its own containers, streams and models, so no test depends on another having
 * run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading.Tasks;
using ContSelfAdapt;
using Xunit;

namespace Repository.Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// The numbers 0 to 5999 joined by commas and encoded as UTF-8: 22,890 digits plus 5,999
        /// commas make 28,889 bytes, long enough to span many base64 groups.
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes(string.Join(",", Enumerable.Range(0, 6000)));

        /// <summary>
        /// Builds one FB_Param per id with Key2 set to "f" plus the id, so tests can check order
        /// and identity through O_Id or Key2.
        /// </summary>
        private static List<FB_Param> Pars(params int[] ids)
        {
            return ids.Select(i => new FB_Param { O_Id = i, AppName = "p", Key1 = "Glo", Key2 = "f" + i }).ToList();
        }

        /// <summary>
        /// Six cases in all; ENCRYPTED is tried only with base64, and COMPRESSED_ENCRYPTED only
        /// without it.
        /// </summary>
        [Theory]
        [InlineData(BlobContainerFormat.AS_IS, false)]
        [InlineData(BlobContainerFormat.AS_IS, true)]
        [InlineData(BlobContainerFormat.COMPRESSED, false)]
        [InlineData(BlobContainerFormat.COMPRESSED, true)]
        [InlineData(BlobContainerFormat.ENCRYPTED, true)]
        [InlineData(BlobContainerFormat.COMPRESSED_ENCRYPTED, false)]
        public void BlobContainer_WrapsBytesAndStringsInEachFormatAndDetectsIt(BlobContainerFormat format, bool base64)
        {
            using (var container = new BlobContainer("seed"))
            {
                byte[] wrapped = container.Wrap<byte[], byte[]>(Data, format, base64);
                // Detect must recover both the format and the base64 flag from the wrapped bytes
                // alone, with no hint from the caller.
                var detected = BlobContainer.Detect(wrapped);
                Assert.Equal(format, detected.Format);
                Assert.Equal(base64, detected.BASE64);
                Assert.Equal(Data, container.Unwrap<byte[], byte[]>(wrapped));

                // Detection must give the same format when it reads the blob from a stream instead
                // of an array.
                using (var stream = new MemoryStream(wrapped))
                    Assert.Equal(format, BlobContainer.Detect(stream).Format);
                // Strings are wrapped only when base64 is on or the format is AS_IS; the non-ASCII
                // text also checks that characters survive the round trip.
                if (base64 || format == BlobContainerFormat.AS_IS)
                {
                    string text = container.Wrap<string, string>("Grüße", format, base64);
                    Assert.Equal(format, BlobContainer.Detect(text).Format);
                    Assert.Equal("Grüße", container.Unwrap<string, string>(text));
                }
            }
        }

        [Fact]
        public void BlobContainer_RefusesAnotherSeedAndUnknownTypes()
        {
            // Unwrap takes the format from the blob, not from the wrapper, so an AS_IS wrapper
            // with the same seed reads a COMPRESSED_ENCRYPTED blob.
            byte[] wrapped = new BlobWrapper("seed", BlobContainerFormat.COMPRESSED_ENCRYPTED).WrapByteToByte(Data);
            Assert.Equal(Data, new BlobWrapper("seed", BlobContainerFormat.AS_IS).UnwrapByteToByte(wrapped));
            // A different seed must make unwrapping fail with IOException rather than return wrong
            // bytes.
            Assert.Throws<IOException>(() => new BlobWrapper("other", BlobContainerFormat.ENCRYPTED).UnwrapByteToByte(wrapped));
            using (var container = new BlobContainer("seed"))
                Assert.Throws<ArgumentException>(() => container.Wrap<int[], byte[]>(new[] { 1 }));
        }

        [Fact]
        public void BlobContainer_WrapsIntoAndUnwrapsFromStreams()
        {
            using (var container = new BlobContainer("seed"))
            using (var target = new MemoryStream())
            {
                // Writes into a caller's stream; writing leaves the position at the end, so it is
                // reset to 0 before reading back.
                container.Wrap<byte[], Stream>(Data, BlobContainerFormat.COMPRESSED_ENCRYPTED, false, target);
                target.Position = 0;
                Assert.Equal(Data, container.Unwrap<Stream, byte[]>(target));
                // Unwrapping from a stream must leave that stream open.
                Assert.True(target.CanRead);

                // Wraps with the default format and flag, then checks that stream-based unwrapping
                // detects whatever those defaults produced.
                using (var base64 = new MemoryStream(container.Wrap<byte[], byte[]>(Data)))
                    Assert.Equal(Data, container.Unwrap<Stream, byte[]>(base64));
                // An AS_IS wrap without base64 must return the stream's bytes unchanged.
                using (var plain = new MemoryStream(Data))
                    Assert.Equal(Data, container.Wrap<Stream, byte[]>(plain, BlobContainerFormat.AS_IS, false));
            }
        }

        [Fact]
        public void Base64WriterAndReader_KeepTheBytesWhateverSizesSplitTheGroups()
        {
            // The sizes cut the first 100 bytes across 3-byte group boundaries; with size 7 there
            // are 14 writes of 7 bytes (98) and a last write of 2, capped by Math.Min. Even sizes
            // switch on the custom encoder, so both encoders must match Convert.ToBase64String.
            foreach (int size in new[] { 1, 2, 4, 5, 7 })
            {
                var writer = new Base64Writer { UseCustomBase64Encoder = size % 2 == 0 };
                for (int i = 0; i < 100; i += size)
                    writer.Write(Data, i, Math.Min(size, 100 - i));
                string text = writer.ToStringWithRelease();
                Assert.Equal(Convert.ToBase64String(Data, 0, 100), text);

                var read = new List<byte>();
                // The buffer is three bytes longer than a read and is filled from offset 3, so the
                // reader must honor the offset; the loop stops when Read returns 0.
                var buffer = new byte[size + 3];
                using (var reader = new Base64Reader(Encoding.ASCII.GetBytes(text)))
                    for (int n; (n = reader.Read(buffer, 3, size)) > 0;)
                        read.AddRange(buffer.Skip(3).Take(n));
                Assert.Equal(Data.Take(100), read);
            }
        }

        [Fact]
        public void Base64WriterAndReader_EndTheLastGroupOnDisposeAndReadAgainAfterARewind()
        {
            var text = new StringBuilder();
            // Disposing the writer must flush the pending partial group: 4 bytes are one full
            // group plus 1 byte, which becomes a padded group, giving 8 characters.
            using (var writer = new Base64Writer(text))
                writer.Write(Data, 0, 4);
            Assert.Equal(Convert.ToBase64String(Data, 0, 4), text.ToString());

            var buffer = new byte[8];
            using (var reader = new Base64Reader(Encoding.ASCII.GetBytes(text.ToString())))
            {
                // Asking for 8 bytes yields only the 4 available, then 0 at the end; setting
                // Position to 0 rewinds so the same 4 bytes read again.
                Assert.Equal(4, reader.Read(buffer, 0, 8));
                Assert.Equal(0, reader.Read(buffer, 0, 8));
                reader.Position = 0;
                Assert.Equal(4, reader.Read(buffer, 0, 8));
            }
        }

        [Fact]
        public void RepoTools_PackParameterListsTempPoolsAndFormatGuids()
        {
            // With true and a seed the list is packed as COMPRESSED_ENCRYPTED; an empty list gives
            // no blob, and a null blob reads back as an empty list.
            byte[] blob = RepoTools.ListToBlob(Pars(1, 2), true, "seed");
            Assert.Equal(BlobContainerFormat.COMPRESSED_ENCRYPTED, BlobContainer.Detect(blob).Format);
            Assert.Equal(new[] { "f1", "f2" }, RepoTools.BlobToList<FB_Param>(blob, "seed").Select(p => p.Key2));
            Assert.Null(RepoTools.ListToBlob(new List<FB_Param>(), true, "seed"));
            Assert.Empty(RepoTools.BlobToList<FB_Param>(null, "seed"));

            var pool = new FB_TempPool { Source = 3, PoolChar = "log" };
            // A temp pool survives a round trip with an empty seed, while an empty byte array
            // yields null.
            Assert.Equal("log", RepoTools.BuildTempList(RepoTools.TempPoolToBlob(pool, ""), "").PoolChar);
            Assert.Null(RepoTools.BuildTempList(new byte[0], ""));
            var blobs = new List<TempBlobElement>();
            // AddMultiBlob appends exactly one element holding the whole dictionary, and the pool
            // is read back under the same key.
            RepoTools.AddMultiBlob("p", new Dictionary<TmpDataType, FB_TempPool> { { (TmpDataType)3, pool } }, blobs, "seed");
            Assert.Equal("log", RepoTools.MultiBlobToTempBlob(blobs.Single(), "seed")[(TmpDataType)3].PoolChar);

            var guid = Guid.NewGuid();
            // The GUID is given in "N" form (32 digits, no hyphens) and must come back hyphenated
            // in the requested "D" form.
            var candidates = new List<ILayoutCandidateListElement> { new LayoutCandidateListElement { LayoutID = guid.ToString("N") } };
            Assert.Equal(guid.ToString("D"), RepoTools.FormatLayoutIdGuids(candidates, "D").Single().LayoutID);
            Assert.True(RepoTools.IsShortGuid(guid.ToString()));
            // A GUID followed by a suffix such as "-1" is not accepted as a short GUID.
            Assert.False(RepoTools.IsShortGuid(guid + "-1"));
        }

        [Fact]
        public void AddParList_AppendsOnlyNewParametersWhenDistinct()
        {
            var model = new ModelBlobElement { Value = RepoTools.ListToBlob(Pars(1, 2), true, "seed") };
            // With true, merging ids 1,2 with 2,3 keeps one copy of 2 and also rewrites the
            // model's blob to 1,2,3.
            var all = RepoTools.AddParList(model, Pars(2, 3), true, "seed");
            Assert.Equal(new[] { 1, 2, 3 }, all.Select(p => p.O_Id));
            Assert.Equal(new[] { 1, 2, 3 }, RepoTools.ExtractParList(model, "seed").Select(p => p.O_Id));

            // With false nothing is dropped, so 2 and 3 are appended again after the stored 1,2,3.
            Assert.Equal(new[] { 1, 2, 3, 2, 3 }, RepoTools.AddParList(model, Pars(2, 3), false, "seed").Select(p => p.O_Id));
            var broken = new ModelBlobElement { Value = new byte[] { 1, 2, 3 } };
            // An unreadable blob throws IOException and leaves the model's bytes as they were.
            Assert.Throws<IOException>(() => RepoTools.AddParList(broken, Pars(4), true, "seed"));
            Assert.Equal(new byte[] { 1, 2, 3 }, broken.Value);
        }

        [Fact]
        public void RemoveModelFields_LeavesNoBlobWhenNoFieldIsLeft()
        {
            var model = new ModelBlobElement { Value = RepoTools.ListToBlob(Pars(1, 2), true, "seed") };
            // Passing no field names removes nothing; removing the last field clears Value to null
            // instead of storing an empty list.
            RepoTools.RemoveModelFields(model, "seed");
            Assert.Equal(new[] { "f1", "f2" }, RepoTools.GetModelFieldNames(model, "seed"));
            RepoTools.RemoveModelFields(model, "seed", "f1");
            Assert.Equal(new[] { "f2" }, RepoTools.GetModelFieldNames(model, "seed"));
            RepoTools.RemoveModelFields(model, "seed", "f2");
            Assert.Null(model.Value);
        }

        [Fact]
        public void MultiBlobToTempBlob_RefusesTypesOutsideTheDictionary()
        {
            using (var stream = new MemoryStream())
            {
                // The dictionary holds strings rather than FB_TempPool values, and reading it must
                // fail with SerializationException.
                new BinaryFormatter().Serialize(stream, new Dictionary<TmpDataType, string> { { TmpDataType.DT_RCEngineInputTPType, "x" } });
                var foreign = new TempBlobElement { Key = "p", Value = stream.ToArray() };
                Assert.Throws<SerializationException>(() => RepoTools.MultiBlobToTempBlob(foreign, ""));
            }
        }

        [Fact]
        public void GuidMap_RemapsEachOriginalToOneNewGuid()
        {
            var map = new GuidMap();
            var original = Guid.NewGuid();
            // An original GUID maps to a new one, and its braced upper-case spelling finds the
            // same mapping.
            string mapped = map[original];
            Assert.NotEqual(original.ToString(), mapped);
            Assert.Equal(mapped, map["{" + original.ToString().ToUpper() + "}"]);
            Assert.True(map.ContainsOriginal(original.ToString()));
            // Text that is not a GUID passes through unchanged, DBNull gives null, and assigning
            // through the indexer replaces the stored destination.
            Assert.Equal("no guid", map["no guid"]);
            Assert.Null(map[DBNull.Value]);
            map[original] = "fixed";
            Assert.Equal(new[] { "fixed" }, map.DestinationGuids);

            // GUIDs passed to the constructor map to Guid.Empty, whichever spelling is used.
            Assert.Equal(Guid.Empty.ToString(), new GuidMap(original.ToString()).DestinationGuids.Single());
            Assert.Equal(Guid.Empty.ToString(), new GuidMap("{" + original.ToString().ToUpper() + "}")[original]);
            Assert.False(GuidMap.IsValidGuid(Guid.Empty));
            Assert.Equal("x", GuidMap.Canonize("not a guid", "x"));
        }

        [Fact]
        public void RepoExtensions_TakeOutPortionsAndWorkInChunks()
        {
            var list = Enumerable.Range(0, 5).ToList();
            // TakeOut(2) removes and returns the first two items; the out overload then takes the
            // remaining three even though 10 were asked for, and returns false once the list is
            // empty.
            Assert.Equal(new[] { 0, 1 }, list.TakeOut(2));
            List<int> portion;
            Assert.True(list.TakeOut(10, out portion));
            Assert.Equal(new[] { 2, 3, 4 }, portion);
            Assert.False(list.TakeOut(1, out portion));

            var sizes = new List<int>();
            // The default chunk size splits 250 items into 100, 100 and 50; ForEachChunked with
            // size 3 still visits all ten items, and 1 to 10 sums to 55.
            Enumerable.Range(0, 250).ForEachChunk(chunk => sizes.Add(chunk.Count));
            Assert.Equal(new[] { 100, 100, 50 }, sizes);
            int sum = 0;
            Enumerable.Range(1, 10).ForEachChunked(i => sum += i, 3);
            Assert.Equal(55, sum);
            // Wait(10000) bounds the run, so a chunk size of 0 must still finish within ten
            // seconds.
            Assert.True(Task.Run(() => Enumerable.Range(0, 5).ForEachChunk(chunk => { }, 0)).Wait(10000));
        }

        [Fact]
        public void XmlConvert_DeclaresUtf8AndTakesNullAndEmpty()
        {
            var layouts = new create_layouts { profile_id = "p", layout_set = new[] { new create_layoutsLayout { layout_class = 2, layout_id = "l", trigram_set = new ulong[] { 5 } } } };
            // The output must declare utf-8, and a ulong array must survive the round trip.
            string xml = XmlConvert.SerializeObject(layouts);
            Assert.Contains("encoding=\"utf-8\"", xml);
            Assert.Equal(5UL, XmlConvert.DeserializeObject<create_layouts>(xml).layout_set.Single().trigram_set.Single());

            // A null object serializes to an empty string; an empty string deserializes to an
            // object with null fields, and null input still yields an object.
            Assert.Equal("", XmlConvert.SerializeObject<create_layouts>(null));
            Assert.Null(XmlConvert.DeserializeObject<create_layouts>("").profile_id);
            Assert.NotNull(XmlConvert.DeserializeObject<create_layouts>(null));
        }
    }
}
