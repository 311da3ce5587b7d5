/*
 * Implements a repository whose blob, layout, snapshot and temp-data operations are forwarded to
 * one IRepoStorage adapter. The adapter is chosen once in the constructor from the connection
 * identifier (HTTP or direct SQL) and is given a BlobWrapper built from the connection's compress,
 * encrypt and data-seed settings. The model-cache methods move FB_Param lists between the shared
 * RepoCache.FbParamList and model blobs keyed by a relation id or the "Glo" key, serialized with
 * the wrapper's data seed. ExportData writes a profile, its snapshot info and chunked layout and
 * snapshot XML into a zip container, and ImportData reads such an archive back, deleting the
 * profile again if a later step fails. RepoFactory picks between this class and LocalRepo by the
 * same identifier and builds the SqlConnection used for the latter.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Text;
using System.Xml;
using ContSelfAdapt;
using DOKuStar.Diagnostics.Tracing;
using IES.Base;

namespace Repository
{
    public class ProdRepo : IRepo, ILayoutCandidateListElement, IDisposable
    {
        /// <summary>
        /// Set only by the constructor from connectionData.identifier; RepositoryType splits Http
        /// further into local and remote.
        /// </summary>
        public enum StorageMode
        {
            Http = 1,
            Direct = 2,
        }

        /// <summary>
        /// Every data method forwards to this adapter. The setter is public, so assigning another
        /// IRepoStorage redirects all later calls, while the private parameterless constructor
        /// leaves it null.
        /// </summary>
        public IRepoStorage Storage { get; set; }

        public StorageMode Mode { get; private set; } = StorageMode.Http;

        private basic_conn_data connectionData;

        private ProdRepo() { }

        /// <summary>
        /// Key of the model blob holding parameters shared across relations. ExportData and
        /// GetAllLayoutIds test model ids for the prefix "GLO" case-insensitively, which this value
        /// also matches.
        /// </summary>
        private const string GLO = "Glo";

        private static readonly ITrace trace = TraceManager.GetTracer(typeof(ProdRepo));

        private BlobWrapper blobWrapper;

        /// <summary>
        /// Accepts only "http" and "repConnMssqlDirect", the two identifiers RepoFactory.CreateRepo
        /// routes here; any other value throws before the wrapper or adapter is built.
        /// </summary>
        internal ProdRepo(basic_conn_data conn)
        {
            connectionData = conn;
            if (connectionData.identifier == "http")
            {
                Mode = StorageMode.Http;
            }
            else if (connectionData.identifier == "repConnMssqlDirect")
            {
                Mode = StorageMode.Direct;
            }
            else
            {
                throw new ArgumentOutOfRangeException("Wrong parameter value: 'identifier'. Unable to create a Repo.");
            }
            trace.WriteFinest("ProdRepo with StorageMode: " + (Mode == StorageMode.Direct ? "Direct" : "Http") + " params launched");

            // The blob container format is derived from the compress and encrypt flags alone and
            // reaches the adapter through the BlobWrapper created below.
            BlobContainerFormat dataBlobsCompressionSetting = BlobContainerExt.FromCompressEncryptFlags(connectionData.compress, connectionData.encrypt);
            trace.WriteFinest("Sending data will use: " + dataBlobsCompressionSetting.ToString());

            string ds = connectionData.data_seed;
            // With encryption on and no data seed configured, a fixed default seed is used and
            // also written back into connectionData, so GetConnection reports the seed actually in
            // use. Without encryption an empty seed is kept as is.
            if (connectionData.encrypt && string.IsNullOrEmpty(ds))
            {
                ds = connectionData.data_seed = "ProdRepo";
            }
            else
            {
                ds = connectionData.data_seed;
            }
            // The same BlobWrapper instance is handed to the storage adapter and is read through
            // DataSeed by the model-cache, temp and model-field methods.
            blobWrapper = new BlobWrapper(ds, dataBlobsCompressionSetting);


            if (Mode == StorageMode.Direct)
            {
                Storage = new DirectStorageAdapter(connectionData, blobWrapper);

            }
            else
            {
                Storage = new HttpStorageAdapter(connectionData, blobWrapper);
            }
        }

        /// <summary>
        /// Reads and writes the wrapper's ObfDataSeed. Setting it changes the seed used by every
        /// later serialize or deserialize call of this instance that goes through DataSeed.
        /// </summary>
        public String DataSeed
        {
            get { return blobWrapper.ObfDataSeed; }
            set { blobWrapper.ObfDataSeed = value; }
        }

        public basic_conn_data GetConnection()
        {
            return connectionData;
        }

        /// <summary>
        /// Rebuilds RepoCache.FbParamList from scratch: the list is replaced by an empty one before
        /// the read, so a null result from GetModelBlobs leaves the cache empty rather than keeping
        /// older entries. With relation "abc" the selectors are {"abc", "Glo"}; with a null or
        /// empty relation only {"Glo"} is read. Each returned blob is unpacked with the current
        /// DataSeed, and its parameters are appended in return order.
        /// </summary>
        public void LoadModelCache(string profileId, string requestId, RepoCacheState cacheState, string relation)
        {
            string[] relevantBls;
            if (string.IsNullOrEmpty(relation))
            {
                relevantBls = new string[] { GLO, };
            }
            else
            {
                relevantBls = new string[] { relation, GLO, };
            }

            RepoCache.FbParamList = new List<FB_Param>();
            IModelBlobElement[] rmbs = GetModelBlobs(profileId, requestId, relevantBls);
            if (rmbs != null)
            {
                foreach (var bl in rmbs)
                {
                    var searchKeyList = RepoTools.ExtractParList(bl, DataSeed);
                    RepoCache.FbParamList.AddRange(searchKeyList);
                }
            }
        }

        /// <summary>
        /// Writes a single element with a null Value under the relation key, the same shape
        /// SaveModelCache writes when a GUID relation has no parameters left.
        /// </summary>
        public void ResetLayout(string profileId, string requestId, string relation)
        {
            var bl = new List<ModelBlobElement>(){
                new ModelBlobElement(){
                    Key=relation,
                    Value=null
                }
            };

            SetModelBlobs(profileId, requestId, bl.Cast<IModelBlobElement>().ToArray());
        }

        /// <summary>
        /// Only the IdentifyRequest_LayoutDone state produces elements; for any other state
        /// SetModelBlobs is still called, with an empty array. Parameters come from the shared
        /// RepoCache.FbParamList, filtered to AppName equal to profileId.
        /// </summary>
        public void SaveModelCache(string profileId, string requestId, RepoCacheState cacheState, string relation)
        {
            var mbl = new List<ModelBlobElement>();

            if (cacheState == RepoCacheState.IdentifyRequest_LayoutDone)
            {

                // Relation blob: the entries whose Key1 equals relation exactly.
                List<FB_Param> ispKeys = RepoCache.FbParamList
                    .Where(p => p.AppName == profileId).ToList()
                    .Where(p => p.Key1 == relation).ToList();

                if (ispKeys.Any())
                {
                    // The list is serialized with the current DataSeed, the same seed
                    // LoadModelCache uses to read it back.
                    var s = RepoTools.SerializeBin(ispKeys, DataSeed);
                    var mb = new ModelBlobElement
                    {
                        Key = relation,
                        Value = s
                    };
                    mbl.Add(mb);
                }
                else
                {
                    // With nothing left for this relation, a null Value is written to clear it.
                    // This happens only if relation is a hyphenated GUID (format "D", 8-4-4-4-12
                    // hex digits); any other relation name, including "Glo", writes no relation
                    // element here.
                    Guid g;
                    if (Guid.TryParseExact(relation, "D", out g))
                    {
                        var mb = new ModelBlobElement
                        {
                            Key = relation,
                            Value = null
                        };
                        mbl.Add(mb);
                    }
                }

                // Global blob: entries with a non-null Key1 that Guid.TryParse rejects in every
                // format. Entries keyed by a GUID relation are excluded, but a non-GUID relation's
                // entries land both in its own blob above and in the Glo blob. Entries with a null
                // Key1 go into neither.
                List<FB_Param> gloKeys = RepoCache.FbParamList
                    .Where(p => p.AppName == profileId).ToList()
                    .Where(p =>
                    {
                        Guid parsed;
                        return p.Key1 != null && !Guid.TryParse(p.Key1, out parsed);
                    }).ToList();

                if (gloKeys.Any())
                {
                    byte[] gloSerialized = RepoTools.SerializeBin(gloKeys, DataSeed);
                    var glo = new ModelBlobElement
                    {
                        Key = GLO,
                        Value = gloSerialized
                    };
                    mbl.Add(glo);
                }
                else if (relation == GLO)
                {
                    mbl.Add(new ModelBlobElement
                    {
                        Key = GLO,
                        Value = null
                    });
                }
            }

            SetModelBlobs(profileId, requestId, mbl.Cast<IModelBlobElement>().ToArray());
        }

        /// <summary>
        /// Splits the pools by Source. The DT_RCEngineInputTPType pools go to
        /// RepoTools.AddMultiBlob under the key "FullText", and all others under profileId. GetTemp
        /// reads back exactly these two keys.
        /// </summary>
        public void SaveTemp(string profileId, string sessionId, string requestId,
            Dictionary<TmpDataType, FB_TempPool> tpDict)
        {
            trace.WriteFine("entering method SaveTemp");
            var tbl = new List<TempBlobElement>();

            RepoTools.AddMultiBlob("FullText",
                tpDict.Where(t => t.Value.Source == (byte)TmpDataType.DT_RCEngineInputTPType), tbl, DataSeed);
            RepoTools.AddMultiBlob(profileId,
                tpDict.Where(t => t.Value.Source != (byte)TmpDataType.DT_RCEngineInputTPType), tbl, DataSeed);

            SetTempBlobs(profileId, sessionId, requestId, tbl.Cast<ITempBlobElement>().ToArray());
            trace.WriteFine("leaving method SaveTemp");
        }

        public Dictionary<TmpDataType, FB_TempPool> GetTemp(string profileId, string sessionId, string requestId)
        {
            trace.WriteFine("entering method GetTemp");
            var d = new Dictionary<TmpDataType, FB_TempPool>();
            // Each returned blob is deserialized as a Dictionary<TmpDataType, byte[]>, with the
            // RepoTools binder set before Deserialize, and each byte array is rebuilt into a pool
            // with the current DataSeed. Results are keyed by the pool's own Source rather than
            // the dictionary key, so a later pool with the same Source overwrites an earlier one.
            foreach (var o in GetTempBlobs(profileId, sessionId, requestId, new string[] { profileId, "FullText", }))
            {
                IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Binder = new RepoTools.MultiBlobBinder();
                using (MemoryStream msPool = new MemoryStream(o.Value))
                {
                    foreach (var de in (Dictionary<TmpDataType, byte[]>)formatter.Deserialize(msPool))
                    {
                        var tp = RepoTools.BuildTempList(de.Value, DataSeed);
                        d[(TmpDataType)tp.Source] = tp;
                    }
                }
            }

            trace.WriteFine("leaving method GetTemp");
            return d;
        }

        public void DeleteTemp(string sessionId, string profileId, string requestId)
        {
            trace.WriteFine("entering method DeleteTemp");
            Storage.DeleteTemp(sessionId, requestId);
            trace.WriteFine("leaving method DeleteTemp");
        }

        public string[] GetAllProfileIds(string requestId) => Storage.GetAllProfileIds(requestId);

        public byte[] GetProfileBlob(string profileId, string requestId)
        {
            trace.WriteFine("entering method GetProfileBlob");
            var data = Storage.GetProfileBlob(profileId, requestId);
            trace.WriteFine("leaving method GetProfileBlob");
            return data;
        }

        /// <summary>
        /// Storage exceptions are traced and rethrown with a bare throw, so callers see the
        /// original exception. The success trace is written only when no exception occurs, here as
        /// in UpdateProfileBlob and DeleteProfileBlob.
        /// </summary>
        public void SetProfileBlob(string profileId, string requestId, byte[] profileBlob)
        {
            trace.WriteFine("entering method CreateProfileBlob");
            try
            {
                Storage.SetProfileBlob(profileId, requestId, profileBlob);
            }
            catch (Exception ex)
            {
                trace.WriteError("leaving method CreateProfileBlob with exception", ex);
                throw;
            }
            trace.WriteFine("leaving method CreateProfileBlob successfully");
        }

        public void UpdateProfileBlob(string profileId, string requestId, byte[] profileBlob)
        {
            trace.WriteFine("entering method UpdateProfileBlob");
            try
            {
                Storage.UpdateProfileBlob(profileId, requestId, profileBlob);
            }
            catch (Exception ex)
            {
                trace.WriteError("leaving method UpdateProfileBlob with exception", ex);
                throw;
            }
            trace.WriteFine("leaving method UpdateProfileBlob successfully");
        }

        public void DeleteProfileBlob(string profileId, string requestId)
        {
            trace.WriteFine("entering method DeleteProfileBlob");
            try
            {
                Storage.DeleteProfileBlob(profileId, requestId);

            }
            catch (Exception ex)
            {
                trace.WriteError("leaving method DeleteProfileBlob with exception", ex);
                throw;
            }
            trace.WriteFine("leaving method DeleteProfileBlob successfully");
        }


        /// <summary>
        /// The storage result is returned as is, including null, which only the trace tells apart
        /// from an empty array.
        /// </summary>
        public ILayoutCandidateListElement[] SearchLayoutIds(string profileIdInput, string requestId, ushort layoutClass,
            ulong[] trigrams)
        {
            trace.WriteFine("entering method SearchLayoutIds");
            var lcl = Storage.SearchLayoutIds(profileIdInput, requestId, layoutClass, trigrams);
            if (lcl != null)
                trace.WriteFine($"leaving method SearchLayoutIds - found {lcl.Length} results");
            else
                trace.WriteFine("leaving method SearchLayoutIds - found NULL results");

            return lcl;
        }

        public string GetLayoutsAsXml(string profileId, string requestId, string[] layoutIds)
        {
            trace.WriteFine("entering method GetLayoutsAsXml");
            var xmlAllLayouts = Storage.GetLayoutsAsXml(profileId, requestId, layoutIds);
            trace.WriteFine("leaving method GetLayoutsAsXml");
            return xmlAllLayouts;
        }

        /// <summary>
        /// ToArray builds a new array from the storage result.
        /// </summary>
        public ILayoutIdListElement[] GetLayouts(string profileId, string requestId, string[] layoutIds)
        {
            trace.WriteFine("entering method GetLayouts");
            var alii = Storage.GetLayouts(profileId, requestId, layoutIds);
            trace.WriteFine("leaving method GetLayouts");
            return alii.ToArray();
        }

        public void SetLayoutID(string layoutId, string profileId, string requestId, ushort layoutClass, ulong[] trigrams)
        {
            trace.WriteFine("entering method SetLayoutID");
            Storage.SetLayoutID(layoutId, profileId, requestId, layoutClass, trigrams);
            trace.WriteFine("leaving method SetLayoutID");
        }

        /// <summary>
        /// Forwards layout_data unchanged to ImportLayoutsXml and discards its string result;
        /// ImportData instead wraps each layout chunk in a create_layouts element with a profile_id
        /// before making the same storage call.
        /// </summary>
        public void CreateLayoutIDs(string profileId, string requestId, string layout_data)
        {
            trace.WriteFine("entering method CreateLayoutIDs");
            ImportLayoutsXml(requestId, layout_data);
            trace.WriteFine("leaving method CreateLayoutIDs");
        }

        public IModelBlobElement[] GetModelBlobs(
            string profileId,
            string requestId,
            string[] blobSelectors)
        {
            trace.WriteFine("entering method GetModelBlobs");
            var rmbs = Storage.GetModelBlobs(profileId, requestId, blobSelectors);
            trace.WriteFine("leaving method GetModelBlobs");
            return rmbs;
        }

        public void DeleteModelBlobs(string profileId)
        {
            throw new NotImplementedException();
        }

        public void SetModelBlobs(string profileId, string requestId, IModelBlobElement[] modelBlobElements)
        {
            trace.WriteFine("entering method SetModelBlobs");
            Storage.SetModelBlobs(profileId, requestId, modelBlobElements);
            trace.WriteFine("leaving method SetModelBlobs");
        }

        public ITempBlobElement[] GetTempBlobs(string profileId, string sessionId, string requestId, string[] blobSelectors)
        {
            trace.WriteFine("entering method GetTempBlobs");
            var stb = Storage.GetTempBlobs(profileId, sessionId, requestId, blobSelectors);
            trace.WriteFine("leaving method GetTempBlobs");
            return stb;
        }

        public void SetTempBlobs(string profileId, string sessionId, string requestId, ITempBlobElement[] tempBlobElements)
        {
            trace.WriteFine("entering method SetTempBlobs");
            Storage.SetTempBlobs(profileId, sessionId, requestId, tempBlobElements);
            trace.WriteFine("leaving method SetTempBlobs");
        }

        public string GetSnapShotInfo(string profileId, string requestId)
        {
            trace.WriteFine("entering method GetSnapShotInfo");
            string allSnapshot = this.Storage.GetSnapShotInfo(profileId, requestId);
            trace.WriteFine("leaving method GetSnapShotInfo");
            return allSnapshot;
        }

        public string GetSnapShotData(string profileId, string requestId, string[] modelIds)
        {
            trace.WriteFine("entering method GetSnapShotData");
            var xmlSnapShotData = this.Storage.GetSnapShotData(profileId, requestId, modelIds);
            trace.WriteFine("leaving method GetSnapShotData");
            return xmlSnapShotData;
        }

        /// <summary>
        /// snapshotData goes unchanged to ImportSnapshotXml, whereas ImportData wraps its chunks in
        /// set_snapshot_data with a profile_id first.
        /// </summary>
        public void SetSnapShotData(string profileId, string requestId, string snapshotData)
        {
            trace.WriteFine("entering method SetSnapShotData");
            ImportSnapshotXml(requestId, snapshotData);
            trace.WriteFine("leaving method SetSnapShotData");
        }

        /// <summary>
        /// These five properties implement ILayoutCandidateListElement; nothing in ProdRepo assigns
        /// them.
        /// </summary>
        public string LayoutID { get; set; }
        public ushort TotTriCount { get; set; }
        public ushort FoundTriCount { get; set; }
        public ushort LayoutClass { get; set; }
        public ulong[] TrigramSet { get; set; }
        /// <summary>
        /// Http mode counts as remote when either client_info_subject or client_info_location is
        /// set, the same fields CreateSqlConnection uses as database and server. Direct mode is
        /// always DirectSql.
        /// </summary>
        public RepositoryTypes RepositoryType
        {
            get
            {
                if (Mode == StorageMode.Http)
                {
                    if (!string.IsNullOrEmpty(GetConnection().client_info_subject) || !string.IsNullOrEmpty(GetConnection().client_info_location))
                    {
                        return RepositoryTypes.HttpRemote;
                    }
                    else
                    {
                        return RepositoryTypes.HttpLocal;
                    }
                }
                else
                {
                    return RepositoryTypes.DirectSql;
                }
            }
        }

        public void TransmitCSAlog2Analyse(string FB_Ref, string profileId, string fileTxt)
        {
        }

        public void DeleteTempByDate(string requestId, DateTime dateTime)
        {
            throw new NotImplementedException("DeleteTempByDate method is not applicable for ProdRepo.");
        }

        public void DeleteTempByLimit(int noOfMaxEntries)
        {
            throw new NotImplementedException("DeleteTempByLimit method is not applicable for ProdRepo.");
        }

        /// <summary>
        /// Container-based transfer throws here; this class moves data between archives through
        /// ExportData and ImportData instead.
        /// </summary>
        public void Export(string profileId, IProjectContainer targetContainer,
            IProjectProcessStatus progress = null)
        {
            throw new NotImplementedException("ProRepo.Export unsupported. Consider using SnapShot data.");
        }

        public void Import(IProjectContainer sourceContainer, string mapToProfileId,
            IProjectProcessStatus progress = null)
        {
            throw new NotImplementedException("ProRepo.Import unsupported. Consider using SnapShot data.");
        }

        /// <summary>
        /// Only an HTTP adapter is touched, by clearing its Connection; a direct adapter and the
        /// BlobWrapper are left as they are.
        /// </summary>
        public void Dispose()
        {
            if(Storage != null)
            {
                if(Storage is HttpStorageAdapter)
                {
                    (Storage as HttpStorageAdapter).Connection = null;
                }
            }
        }

        /// <summary>
        /// Archive layout: item "profile" holds the raw profile blob and "info" the UTF-8 snapshot
        /// info XML. Each chunk i adds "layouts_{i:D5}" and "data_{i:D5}", e.g. layouts_00000 and
        /// data_00000 for the first chunk, which are the names ImportData looks for.
        /// </summary>
        public void ExportData(string profileId, string requestId, string dataFilename)
        {
            using (ProjectZipContainer zipContainer = new ProjectZipContainer(dataFilename, false))
            {
                byte[] profileData = GetProfileBlob(profileId, requestId);
                using (Stream zipProfileBlobStream = zipContainer.GetItemStream("profile"))
                    zipProfileBlobStream.Write(profileData, 0, profileData.Length);

                var snapshotInfo = GetSnapShotInfo(profileId, requestId);
                profileData = Encoding.UTF8.GetBytes(snapshotInfo);
                using (Stream zipSnapshotInfoStream = zipContainer.GetItemStream("info"))
                    zipSnapshotInfoStream.Write(profileData, 0, profileData.Length);

                XmlDocument xdSnapshots = new XmlDocument();
                xdSnapshots.LoadXml(snapshotInfo);

                // Models are grouped into chunks that close at 64 ids or once their summed
                // model_size reaches 16 MiB (16,777,216). The check runs after a model is added,
                // so a chunk can pass the size limit by its last model: sizes of 10 MiB and 7 MiB
                // give 17 MiB, and both go into chunk 0.
                const int MaximumNoOfModels = 64;
                const int MaximumChunkSize = 16 * 1024 * 1024;
                int modelInChunkSize = 0;
                int chunkNo = 0;
                HashSet<string> hsLayoutIdsInChunk = new HashSet<string>();
                HashSet<string> hsModelIdsInChunk = new HashSet<string>();
                foreach (XmlNode xmlNode in xdSnapshots.SelectNodes("//snapshot_info"))
                {
                    string modelId = xmlNode.SelectSingleNode("model_id").InnerText;
                    // Ids starting with GLO, in any case, are sent only as model ids. Every other
                    // id is also a layout id with its hyphens removed, giving the 32-digit form
                    // that GetAllLayoutIds produces with the "N" format.
                    if (!modelId.StartsWith("GLO", StringComparison.OrdinalIgnoreCase))
                    {
                        string normalizedModelId = modelId.Replace("-", "");
                        hsLayoutIdsInChunk.Add(normalizedModelId);
                    }
                    hsModelIdsInChunk.Add(modelId);
                    // A missing model_id or model_size node fails on InnerText, and a non-numeric
                    // size makes int.Parse throw; either one aborts the export.
                    int modelSize = int.Parse(xmlNode.SelectSingleNode("model_size").InnerText);
                    modelInChunkSize += modelSize;
                    // After flushing, both id sets and the running size start over for the next
                    // chunk index.
                    if (modelInChunkSize >= MaximumChunkSize || hsModelIdsInChunk.Count >= MaximumNoOfModels)
                    {
                        ExportChunk(zipContainer, profileId, requestId, hsLayoutIdsInChunk, hsModelIdsInChunk, chunkNo);
                        hsLayoutIdsInChunk.Clear();
                        hsModelIdsInChunk.Clear();
                        ++chunkNo;
                        modelInChunkSize = 0;
                    }
                }
                // Flushes the remainder. With no snapshot_info nodes, no chunk items are written
                // at all.
                if (hsLayoutIdsInChunk.Count > 0 || hsModelIdsInChunk.Count > 0)
                    ExportChunk(zipContainer, profileId, requestId, hsLayoutIdsInChunk, hsModelIdsInChunk, chunkNo);
            }
        }

        /// <summary>
        /// Keeps the text from the first "&lt;layout_set" through the end of the first
        /// "&lt;/layout_set&gt;"; 13 is the length of that closing tag. An opening at 38 and a
        /// closing at 500 give Substring(38, 475), which ends just after the '&gt;'. If either tag
        /// is missing, an empty item is still written, so layouts and data items stay paired by
        /// index.
        /// </summary>
        private void ExportChunk(ProjectZipContainer zipContainer, string profileId, string requestId,
            IEnumerable<string> currentChunkLayoutIds, IEnumerable<string> currentChunkModelIds, int chunkIndex)
        {
            var layoutsContent = GetLayoutsAsXml(profileId, requestId, currentChunkLayoutIds.ToArray());
            int iPos1 = layoutsContent.IndexOf("<layout_set");
            int iPos2 = layoutsContent.IndexOf("</layout_set>");
            if (iPos1 > -1 && iPos2 > iPos1)
                layoutsContent = layoutsContent.Substring(iPos1, (iPos2 + 13) - iPos1);
            else
                layoutsContent = string.Empty;
            using (Stream zipLayoutsStream = zipContainer.GetItemStream(string.Format("layouts_{0:D5}", chunkIndex)))
            {
                byte[] data = Encoding.UTF8.GetBytes(layoutsContent);
                zipLayoutsStream.Write(data, 0, data.Length);
            }
            var snapshotsContent = GetSnapShotData(profileId, requestId, currentChunkModelIds.ToArray());
            // Same trimming for snapshot data; 20 is the length of "</snapshot_data_set>".
            iPos1 = snapshotsContent.IndexOf("<snapshot_data_set");
            iPos2 = snapshotsContent.IndexOf("</snapshot_data_set>");
            if (iPos1 > -1 && iPos2 > iPos1)
                snapshotsContent = snapshotsContent.Substring(iPos1, (iPos2 + 20) - iPos1);
            else
                snapshotsContent = string.Empty;
            using (Stream zipSnapshotDataStream = zipContainer.GetItemStream(string.Format("data_{0:D5}", chunkIndex)))
            {
                byte[] data = Encoding.UTF8.GetBytes(snapshotsContent);
                zipSnapshotDataStream.Write(data, 0, data.Length);
            }
        }

        public string ImportLayoutsXml(String requestId, String create_layouts_XmlCode)
        {
            return Storage.ImportLayoutsXml(requestId, create_layouts_XmlCode);
        }

        public string ImportSnapshotXml(string requestId, string snapshotXml)
        {
            return Storage.ImportSnapshotXml(requestId, snapshotXml);
        }

        /// <summary>
        /// Relies on XmlElement.InnerText and InnerXml to escape markup characters, e.g.
        /// "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c". One element is created on first use and
        /// reused by every later call on this instance.
        /// </summary>
        public string XmlEscape(string src)
        {
            if (xeEscaper == null || xdEscaper == null)
            {
                xdEscaper = new XmlDocument();
                xeEscaper = xdEscaper.CreateElement("Content");
            }

            xeEscaper.InnerText = src;
            return xeEscaper.InnerXml;
        }

        private XmlDocument xdEscaper;
        private XmlElement xeEscaper;

        /// <summary>
        /// Order matters: the profile blob is written first, then, for each data_ item, its
        /// matching layouts chunk (if any) before the snapshot chunk. Any exception, including a
        /// missing required item, is traced and rethrown wrapped with the file name and profile id
        /// in the message, and the original stays as InnerException.
        /// </summary>
        public void ImportData(string profileId, string requestId, string dataFileName)
        {
            trace.WriteFine("entering method ImportData");
            bool profileWritten = false;
            try
            {
                using (ProjectZipContainer zipContainer = new ProjectZipContainer(dataFileName, true))
                {
                    var itemNames = zipContainer.GetItemNames();
                    if (!itemNames.Contains("profile") || !itemNames.Contains("info"))
                        throw new Exception("ProdRepo.ImportData: invalid export/import archive structure.");

                    using (Stream profileStream = zipContainer.GetItemStream("profile"))
                        Storage.SetProfileBlob(profileId, requestId, MemoryBlocksStream.StreamToArray(profileStream));
                    // Set only after the profile write succeeds, so the cleanup in the catch runs
                    // only when this call got past that write.
                    profileWritten = true;

                    XmlDocument xdProfileInfo = new XmlDocument();
                    // The info XML is only parsed here; LoadXml throws on malformed content, which
                    // leads to the cleanup.
                    using (Stream chunkInfoStream = zipContainer.GetItemStream("info"))
                        xdProfileInfo.LoadXml(MemoryBlocksStream.StreamToString(chunkInfoStream, null));

                    // The five-digit zero-padded indexes from ExportData make string order match
                    // chunk order, e.g. data_00002 before data_00010.
                    List<string> importableDataSnapShots = itemNames.Where(a => a.StartsWith("data_")).OrderBy(a => a).ToList();
                    foreach (string snapshotDataChunk in importableDataSnapShots)
                    {
                        // Substring(5) strips "data_". int.Parse throws if the rest is not a
                        // number, which aborts the import, and the same suffix text names the
                        // layouts item.
                        string chunkIndex = snapshotDataChunk.Substring(5);
                        int.Parse(chunkIndex);
                        string bobDataChunk = "layouts_" + chunkIndex;
                        if (itemNames.Contains(bobDataChunk))
                        {
                            using (Stream xdLayoutsStream = zipContainer.GetItemStream(bobDataChunk))
                            {
                                string layoutsDataXml = MemoryBlocksStream.StreamToString(xdLayoutsStream, null);
                                // Chunks that ExportChunk wrote empty, or that lack either a
                                // <layout_id or a <trigram> tag, are skipped. Otherwise the
                                // fragment is wrapped in create_layouts with the escaped
                                // profile_id placed before it.
                                if (layoutsDataXml.IndexOf("<layout_id") > -1
                                    && layoutsDataXml.IndexOf("<trigram>") > -1)
                                {
                                    StringBuilder sbCreateLayouts = new StringBuilder(layoutsDataXml);
                                    sbCreateLayouts.Insert(0,
                                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><create_layouts>" +
                                        "<profile_id>" + XmlEscape(profileId) + "</profile_id>");
                                    sbCreateLayouts.Append("</create_layouts>");
                                    Storage.ImportLayoutsXml(requestId, sbCreateLayouts.ToString());
                                }
                            }
                        }
                        // Snapshot chunks are always sent, even an empty one, which then carries
                        // only the profile_id inside set_snapshot_data.
                        using (Stream xdSnapshotsStream = zipContainer.GetItemStream(snapshotDataChunk))
                        {
                            StringBuilder sbSetSnapshotData =
                                new StringBuilder(MemoryBlocksStream.StreamToString(xdSnapshotsStream, null));
                            sbSetSnapshotData.Insert(0,
                                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><set_snapshot_data>" +
                                "<profile_id>" + XmlEscape(profileId) + "</profile_id>");
                            sbSetSnapshotData.Append("</set_snapshot_data>");
                            Storage.ImportSnapshotXml(requestId, sbSetSnapshotData.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var wrappingExceptionMsg =
                    $"Error importing data from file '{dataFileName}' into profile with id '{profileId}'.";
                trace.WriteError(wrappingExceptionMsg, ex);
                // Cleanup/undo profile data, once this import has written the profile.
                if (profileWritten)
                    Storage.DeleteProfileBlob(profileId, requestId);
                throw new Exception(wrappingExceptionMsg, ex);
            }
            trace.WriteFine("leaving method ImportData");
        }

        /// <summary>
        /// Blobs are read, changed in place by RepoTools.RemoveModelFields with the current
        /// DataSeed, and the same array is written back.
        /// </summary>
        public void RemoveModelFields(string profileId, string requestId, string[] blobSelectors,
            string[] bobFunctionFieldNamesToDelete)
        {
            var mdBlobElementsToUpdate = GetModelBlobs(profileId, requestId, blobSelectors);
            foreach (var mbe in mdBlobElementsToUpdate)
            {
                RepoTools.RemoveModelFields(mbe, DataSeed, bobFunctionFieldNamesToDelete);
            }

            SetModelBlobs(profileId, requestId, mdBlobElementsToUpdate);
        }

        /// <summary>
        /// The profile blob is read into memory, the profile is deleted, and then it is written
        /// back from that copy through the traced wrappers. An exception in any step propagates
        /// after that step's error trace.
        /// </summary>
        public void DeleteLearningData(string profileId, string requestId)
        {
            byte[] profileBlob = GetProfileBlob(profileId, requestId);
            DeleteProfileBlob(profileId, requestId);
            SetProfileBlob(profileId, requestId, profileBlob);
        }

        public string[] GetAllModelIds(string profileId, string requestId)
        {
            return Storage.GetAllModelIds(profileId, requestId);
        }

        /// <summary>
        /// Drops GLO-prefixed ids (any case) and reformats the rest to 32-digit "N" GUIDs, the form
        /// ExportData uses for layout ids. A non-GLO id that is not a GUID makes Guid.Parse throw.
        /// </summary>
        public string[] GetAllLayoutIds(string profileId, string requestId)
        {
            var allModelIds = GetAllModelIds(profileId, requestId);
            return
                allModelIds.Where(id => !id.StartsWith("GLO", StringComparison.OrdinalIgnoreCase))
                    .Select(id => Guid.Parse(id).ToString("N")).ToArray();
        }
    }

    public static class RepoFactory
    {
        public static LocalRepo CreateLocalRepo(SqlConnection sqlConnection)
        {
            return new LocalRepo(sqlConnection);
        }

        /// <summary>
        /// "mssql" gets a LocalRepo over a SqlConnection from CreateSqlConnection, and "http" and
        /// "repConnMssqlDirect" get a ProdRepo, whose constructor repeats the identifier check.
        /// Anything else throws.
        /// </summary>
        public static IRepo CreateRepo(basic_conn_data conn)
        {
            IRepo repo = null;

            switch (conn.identifier)
            {
                case "mssql":
                    repo = CreateLocalRepo(RepoFactory.CreateSqlConnection(conn));
                    break;

                case "http": // http or http over https
                case "repConnMssqlDirect":
                    repo = new ProdRepo(conn);
                    break;

                default:
                    throw new ArgumentOutOfRangeException("Wrong parameter value: 'identifier'. Unable to create a Repo.");
            }
            return repo;
        }

        public static SqlConnection CreateSqlConnection(basic_conn_data conn)
        {
            // A non-empty client_info_option switches from integrated security to SQL
            // authentication, with conn.password copied character by character into a SecureString
            // that is then made read-only. Otherwise the SecureString stays empty and is only
            // passed along.
            bool integratedSecurity = true;
            var securePassword = new SecureString();
            if (!string.IsNullOrEmpty(conn.client_info_option))
            {
                integratedSecurity = false;
                conn.password.ToCharArray().ToList().ForEach(c => { securePassword.AppendChar(c); });
                securePassword.MakeReadOnly();
            }

            SqlConnection sqlConnection = null;

            // client_info_location and client_info_subject serve as server name and database name;
            // failing that, route is used as a complete connection string. Location takes
            // precedence when both are set, and with neither set the call throws.
            if (!string.IsNullOrEmpty(conn.client_info_location))
            {
                sqlConnection = CreateSqlConnection(conn.client_info_location, conn.client_info_subject,
                    integratedSecurity, conn.user, securePassword);

            }
            else if (!string.IsNullOrEmpty(conn.route))
            {
                sqlConnection = CreateSqlConnection(conn.route, integratedSecurity, conn.user, securePassword);
            }
            else
            {
                throw new ArgumentOutOfRangeException("CreateRepo failed");
            }

            return sqlConnection;
        }

        /// <summary>
        /// The connection is only configured, not opened; opening and disposing it is left to the
        /// caller.
        /// </summary>
        public static SqlConnection CreateSqlConnection(string sqlServerName, string dbName, bool integratedSecurity,
            string userName, SecureString securePassword)
        {
            SqlConnection myConnection = new SqlConnection();

            SqlConnectionStringBuilder sqlDBConnStr = new SqlConnectionStringBuilder();
            sqlDBConnStr.DataSource = sqlServerName;
            sqlDBConnStr.InitialCatalog = dbName;
            sqlDBConnStr.IntegratedSecurity = integratedSecurity;

            // Credentials stay out of the connection string. With SQL authentication they are
            // attached as a SqlCredential, which requires the read-only SecureString built by the
            // caller.
            myConnection.ConnectionString = sqlDBConnStr.ToString();  //constructing the connection string
            if (!sqlDBConnStr.IntegratedSecurity)
            {
                SqlCredential credential = new SqlCredential(userName, securePassword);
                myConnection.Credential = credential;
            }

            return myConnection;
        }

        /// <summary>
        /// Here integratedSecurity only decides whether a credential is attached; the connection
        /// string itself is used as given.
        /// </summary>
        public static SqlConnection CreateSqlConnection(string connectionString, bool integratedSecurity, string userName, SecureString securePassword)
        {
            SqlConnection myConnection = new SqlConnection(connectionString);

            if (!integratedSecurity)
            {
                myConnection.Credential = new SqlCredential(userName, securePassword);
            }

            return myConnection;
        }
    }
}
