/*
 * Implements the repository storage contract on top of a direct storage manager built from a SQL
 * connection, and scopes every call by one subscription id. Profile blobs pass through the
 * BlobWrapper on both write and read. Temp and model blobs are written as given and unwrapped only
 * on read. Layout and snapshot calls convert between the manager's objects and XML strings through
 * XmlConvert, serialized with an empty namespace set. Every method uses DirectStorageManager, and
 * several also use Wrapper, so both must be set by the constructor first.
 */
using CaptureEngines.IEE.DirectStorage;
using IES.Base;
using RepoBase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Repository
{
    public class DirectStorageAdapter : IRepoStorage
    {
        public IDirectStorage DirectStorageManager { get; private set; }
        public BlobWrapper Wrapper { get; set; }
        /// <summary>
        /// Fallback subscription id, replaced in the constructor only when the connection data
        /// carries a non-blank one; every storage call passes this value as its first argument.
        /// </summary>
        string subscriptionId = "1";
        public DirectStorageAdapter(basic_conn_data connectionData, BlobWrapper wrapper)
        {
            this.Wrapper = wrapper;
            if (!string.IsNullOrWhiteSpace(connectionData.subscription_id))
            {
                this.subscriptionId = connectionData.subscription_id;
            }
            // The manager gets its SQL connection from RepoFactory using the same connection data,
            // so the subscription id and the database both come from one source.
            DirectStorageManager = CaptureEngines.IEE.DirectStorage.DirectStorageManager.Create(RepoFactory.CreateSqlConnection(connectionData));
        }
        #region IRepoStorage Members

        public void SetProfileBlob(string profileId, string requestId, byte[] profileBlob)
        {
            // Wrapped with the wrapper's seed and container format before storage, so
            // GetProfileBlob, which unwraps, expects a wrapper built with the same seed.
            byte[] b = this.Wrapper.WrapByteToByte(profileBlob);
            DirectStorageManager.CreateProfile(subscriptionId, profileId, b);
        }

        public byte[] GetProfileBlob(string profileId, string requestId)
        {
            byte[] r = DirectStorageManager.GetProfileData(subscriptionId, profileId);
            return this.Wrapper.UnwrapByteToByte(r);
        }

        public void UpdateProfileBlob(string profileId, string requestId, byte[] profileBlob)
        {
            byte[] b = this.Wrapper.WrapByteToByte(profileBlob);
            // Same wrapping as SetProfileBlob, but sent through AlterProfile instead of
            // CreateProfile.
            DirectStorageManager.AlterProfile(subscriptionId, profileId, b);
        }

        public void DeleteProfileBlob(string profileId, string requestId)
        {
            DirectStorageManager.DeleteProfile(subscriptionId, profileId);
        }

        public string[] GetAllProfileIds(string requestId)
        {
            return DirectStorageManager.GetAllProfileIDs(subscriptionId).ToArray();
        }

        public void DeleteTemp(string sessionId, string requestId)
        {
            DirectStorageManager.DeleteTempData(subscriptionId, sessionId);
        }

        public void SetTempBlobs(string profileId, string sessionId, string requestId, ITempBlobElement[] tempBlobElements)
        {
            // A null or empty array returns before any storage call, so no empty write reaches the
            // manager.
            if ((tempBlobElements == null) || (tempBlobElements.Length < 1))
            {
                return;
            }
            KeyValues keyValues = new KeyValues();
            foreach (ITempBlobElement item in tempBlobElements)
            {
                // A null value is stored as a zero-length array so its key is still written;
                // values are not wrapped here, unlike profile blobs.
                byte[] b = item.Value == null ? new byte[0] : item.Value;
                keyValues.Add(item.Key, b);
            }
            DirectStorageManager.SetTempData(subscriptionId, sessionId, keyValues);
        }

        public ITempBlobElement[] GetTempBlobs(string profileId, string sessionId, string requestId, string[] blobSelectors)
        {
            List<ITempBlobElement> resultBlobs = new List<ITempBlobElement>();
            // The selectors are copied into a new list, so a null array makes the List constructor
            // throw ArgumentNullException. Only keys the manager returns appear in the result.
            Dictionary<string, byte[]> results = DirectStorageManager.GetTempData(subscriptionId, sessionId, new List<string>(blobSelectors));
            foreach (var item in results)
            {
                TempBlobElement tempBlobElement = new TempBlobElement
                {
                    Key = item.Key,
                    Value = this.Wrapper.UnwrapByteToByte(item.Value, false)
                };
                resultBlobs.Add(tempBlobElement);
            }
            return resultBlobs.ToArray();
        }

        public IModelBlobElement[] GetModelBlobs(string profileId, string requestId, string[] blobSelectors)
        {
            List<IModelBlobElement> resultBlobs = new List<IModelBlobElement>();
            // Model data is looked up by profile id rather than by session, with the same
            // null-selector rule as GetTempBlobs.
            Dictionary<string, byte[]> results = DirectStorageManager.GetModelData(subscriptionId, profileId, new List<string>(blobSelectors));
            foreach (var item in results)
            {
                ModelBlobElement modelBlobElement = new ModelBlobElement
                {
                    Key = item.Key,
                    Value = this.Wrapper.UnwrapByteToByte(item.Value, false, null)
                };
                resultBlobs.Add(modelBlobElement);
            }
            return resultBlobs.ToArray();
        }

        public void SetModelBlobs(string profileId, string requestId, IModelBlobElement[] modelBlobs)
        {
            if ((modelBlobs == null) || (modelBlobs.Length < 1))
            {
                return;
            }
            KeyValues keyValues = new KeyValues();
            foreach (IModelBlobElement item in modelBlobs)
            {
                // Null values become zero-length arrays and, as in SetTempBlobs, nothing is
                // wrapped before SetModelData.
                byte[] b = item.Value == null ? new byte[0] : item.Value;
                keyValues.Add(item.Key, b);
            }
            DirectStorageManager.SetModelData(subscriptionId, profileId, keyValues);
        }

        public void CreateModelBlob(string profileId, string modelId)
        {
            DirectStorageManager.CreateModel(subscriptionId, profileId, modelId);
        }

        public void DeleteAllModels(string profileId)
        {
            DirectStorageManager.DeleteAllModels(subscriptionId, profileId);
        }

        public ILayoutCandidateListElement[] SearchLayoutIds(string profileId, string requestId, ushort layoutClass, ulong[] trigrams)
        {
            // The numeric layout class is sent as its decimal text, for example 7 becomes "7";
            // each candidate the manager returns is copied into a LayoutCandidateListElement with
            // the same id and trigram counts.
            return DirectStorageManager.SearchLayout(subscriptionId, profileId, layoutClass.ToString(), trigrams).ConvertAll(x => new LayoutCandidateListElement
            {
                LayoutID = x.LayoutID,
                FoundTriCount = x.FoundTriCount,
                TotTriCount = x.TotTriCount
            }).ToArray<ILayoutCandidateListElement>();
        }

        public string GetLayoutsAsXml(string profileId, string requestId, string[] layoutIds)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding the
            // xsi and xsd namespace declarations to the root element.
            ns.Add("", "");
            ResponseLayout response = new ResponseLayout();
            response.layout_set = DirectStorageManager.GetLayouts(subscriptionId, profileId, layoutIds.ToList());
            return XmlConvert.SerializeObject<ResponseLayout>(response, ns);
        }

        public void SetLayoutID(string layoutId, string profileId, string requestId, ushort layoutClass, ulong[] trigrams)
        {
            // Trigrams are copied into a list, and the layout class goes in as decimal text,
            // matching what SearchLayoutIds sends.
            DirectStorageManager.CreateLayout(subscriptionId, profileId, layoutId, layoutClass.ToString(), new List<ulong>(trigrams));
        }

        public string GetSnapShotInfo(string profileId, string requestId)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            SnapshotInfo response = DirectStorageManager.GetSnapshotInfo(subscriptionId, profileId);
            return XmlConvert.SerializeObject<SnapshotInfo>(response, ns);
        }

        public string GetSnapShotData(string profileId, string requestId, string[] modelIds)
        {
            // Stays empty when the manager returns no snapshot rows, so callers get an empty
            // string rather than an XML document with an empty set.
            string response = string.Empty;
            return_snapshot_data rsd = new return_snapshot_data();
            rsd.snapshot_data_set = new List<snapshot_data>();
            var results = DirectStorageManager.GetSnapshotData(subscriptionId, profileId, modelIds.ToList());
            if (results.Count > 0)
            {
                try
                {
                    foreach (var item in results)
                    {
                        snapshot_data sd = new snapshot_data();
                        sd.created = item.Created;
                        sd.last_accessed = item.LastAccessed;
                        sd.model_id = item.ModelId;
                        // In an unchecked context a count above 65535 wraps in this cast: 70000
                        // becomes 4464.
                        sd.usage_counter = (ushort)item.UsageCount;
                        using (var bc = new BlobContainer(this.Wrapper.ObfDataSeed))
                        {
                            // Model data is unwrapped into a string, with the flag on when the
                            // wrapper's format is compressed or encrypted; a new container with
                            // the wrapper's seed is made and disposed for each row.
                            bool zipIt = (this.Wrapper.BlobContainerFormat.IsCommpressed()) || (this.Wrapper.BlobContainerFormat.IsEncrypted());
                            sd.model_data = bc.Unwrap<byte[], string>(item.ModelData, zipIt);
                            rsd.snapshot_data_set.Add(sd);
                        }

                    }
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    ns.Add("", "");
                    response = XmlConvert.SerializeObject<return_snapshot_data>(rsd, ns);
                }
                catch (Exception ex)
                {
                    // Failures while unwrapping or serializing surface as a DirectStorageException
                    // with the original error as inner exception; a failure in GetSnapshotData
                    // happens before the try and is not wrapped.
                    throw new DirectStorageException("Failed to extract snap shot data!", ex);
                }
            }
            return response;
        }

        public string ImportLayoutsXml(string requestId, string xmlDoc)
        {
            List<LayoutWithTrigrams> l = new List<LayoutWithTrigrams>();
            // The profile id comes from the XML document, not from a parameter, and each layout
            // class is stored as decimal text.
            create_layouts cl = XmlConvert.DeserializeObject<create_layouts>(xmlDoc);
            foreach (create_layoutsLayout l2 in cl.layout_set)
            {
                var d = new LayoutWithTrigrams
                {
                    LayoutID = l2.layout_id,
                    LayoutClass = l2.layout_class.ToString(),
                    Trigrams = new List<ulong>(l2.trigram_set)
                };
                l.Add(d);
            }
            DirectStorageManager.CreateLayouts(subscriptionId, cl.profile_id, l);
            return String.Empty;
        }

        public string ImportSnapshotXml(string requestId, string xmlDoc)
        {
            List<SnapshotData> l = new List<SnapshotData>();
            set_snapshot_data cl = XmlConvert.DeserializeObject<set_snapshot_data>(xmlDoc);
            foreach (var l2 in cl.snapshot_data_set)
            {
                // Model data arrives as a wrapped string and is unwrapped to bytes before it is
                // stored.
                var t = this.Wrapper.UnwrapStringToByte(l2.model_data);
                SnapshotData sd = new SnapshotData
                {
                    ModelId = l2.model_id,
                    Created = l2.created,
                    LastAccessed = l2.last_accessed,
                    ModelData = t
                };
                // ModelSize is set from the unwrapped byte count only when unwrapping produced an
                // array; otherwise it keeps its default.
                if (t != null)
                {
                    sd.ModelSize = t.Length;
                }
                sd.UsageCount = l2.usage_count;
                l.Add(sd);
            }
            DirectStorageManager.SetSnapShotData(subscriptionId, cl.profile_id, l);
            return String.Empty;
        }

        public ILayoutIdListElement[] GetLayouts(string profileId, string requestId, string[] layoutIds)
        {
            // The stored class text is parsed back with Convert.ToUInt16, which throws for
            // non-numeric text or values above 65535.
            ILayoutIdListElement[] r = DirectStorageManager.GetLayouts(subscriptionId, profileId, layoutIds.ToList()).Select(l => new LayoutIdListElement
                {
                    LayoutClass = Convert.ToUInt16(l.LayoutClass),
                    LayoutID = l.LayoutID,
                    TrigramSet = l.Trigrams.ToArray()
                }).ToArray();
            return r;
        }

        public string[] GetAllModelIds(string profileId, string requestId)
        {
            // Model ids are read from the snapshot info list, so only models with snapshot entries
            // are reported.
            return DirectStorageManager.GetSnapshotInfo(subscriptionId, profileId).Infos.Select(x => x.ModelId).ToArray();
        }

        #endregion
    }
}
