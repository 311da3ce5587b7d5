// Stand-in for the direct storage library (CaptureEngines.IEE.DirectStorage), which keeps a
// repository's profiles, layouts, models, temp data and snapshots in SQL Server. This one keeps
// them in memory, shared by every manager made on one connection string and kept apart per
// subscription id.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Serialization;

namespace CaptureEngines.IEE.DirectStorage
{
    public interface IDirectStorage
    {
        void CreateProfile(string subscriptionId, string profileId, byte[] data);
        byte[] GetProfileData(string subscriptionId, string profileId);
        void AlterProfile(string subscriptionId, string profileId, byte[] data);
        List<string> GetAllProfileIDs(string subscriptionId);
        void DeleteProfile(string subscriptionId, string profileId);

        void SetTempData(string subscriptionId, string sessionId, KeyValues data);
        Dictionary<string, byte[]> GetTempData(string subscriptionId, string sessionId, List<string> keys);
        void DeleteTempData(string subscriptionId, string sessionId);

        void SetModelData(string subscriptionId, string profileId, KeyValues data);
        Dictionary<string, byte[]> GetModelData(string subscriptionId, string profileId, List<string> modelIds);
        void CreateModel(string subscriptionId, string profileId, string modelId);
        void DeleteAllModels(string subscriptionId, string profileId);

        void CreateLayout(string subscriptionId, string profileId, string layoutId, string layoutClass, List<ulong> trigrams);
        void CreateLayouts(string subscriptionId, string profileId, List<LayoutWithTrigrams> layouts);
        List<LayoutWithTrigrams> GetLayouts(string subscriptionId, string profileId, List<string> layoutIds);
        List<LayoutCandidate> SearchLayout(string subscriptionId, string profileId, string layoutClass, ulong[] trigrams);

        SnapshotInfo GetSnapshotInfo(string subscriptionId, string profileId);
        List<SnapshotData> GetSnapshotData(string subscriptionId, string profileId, List<string> modelIds);
        void SetSnapShotData(string subscriptionId, string profileId, List<SnapshotData> snapshots);
    }

    public static class DirectStorageManager
    {
        private static readonly Dictionary<string, IDirectStorage> storages = new Dictionary<string, IDirectStorage>();

        public static IDirectStorage Create(SqlConnection connection)
        {
            lock (storages)
            {
                IDirectStorage storage;
                if (!storages.TryGetValue(connection.ConnectionString, out storage))
                    storages[connection.ConnectionString] = storage = new MemoryStorage();
                return storage;
            }
        }

        private class Subscription
        {
            public readonly Dictionary<string, byte[]> Profiles = new Dictionary<string, byte[]>();
            public readonly Dictionary<string, Dictionary<string, byte[]>> Temp = new Dictionary<string, Dictionary<string, byte[]>>();
            public readonly Dictionary<string, Dictionary<string, SnapshotData>> Models = new Dictionary<string, Dictionary<string, SnapshotData>>();
            public readonly Dictionary<string, Dictionary<Guid, LayoutWithTrigrams>> Layouts = new Dictionary<string, Dictionary<Guid, LayoutWithTrigrams>>();
        }

        private class MemoryStorage : IDirectStorage
        {
            private readonly Dictionary<string, Subscription> subscriptions = new Dictionary<string, Subscription>();

            private Subscription Of(string subscriptionId)
            {
                Subscription s;
                if (!subscriptions.TryGetValue(subscriptionId, out s))
                    subscriptions[subscriptionId] = s = new Subscription();
                return s;
            }

            private static Dictionary<K, V> Part<K, V>(Dictionary<string, Dictionary<K, V>> all, string key)
            {
                Dictionary<K, V> part;
                if (!all.TryGetValue(key, out part))
                    all[key] = part = new Dictionary<K, V>();
                return part;
            }

            private Dictionary<string, SnapshotData> Models(string subscriptionId, string profileId)
            {
                return Part(Of(subscriptionId).Models, profileId);
            }

            private Dictionary<Guid, LayoutWithTrigrams> Layouts(string subscriptionId, string profileId)
            {
                return Part(Of(subscriptionId).Layouts, profileId);
            }

            public void CreateProfile(string subscriptionId, string profileId, byte[] data)
            {
                Of(subscriptionId).Profiles[profileId] = data;
            }

            public byte[] GetProfileData(string subscriptionId, string profileId)
            {
                byte[] data;
                return Of(subscriptionId).Profiles.TryGetValue(profileId, out data) ? data : null;
            }

            public void AlterProfile(string subscriptionId, string profileId, byte[] data)
            {
                if (Of(subscriptionId).Profiles.ContainsKey(profileId))
                    Of(subscriptionId).Profiles[profileId] = data;
            }

            public List<string> GetAllProfileIDs(string subscriptionId)
            {
                return Of(subscriptionId).Profiles.Keys.ToList();
            }

            public void DeleteProfile(string subscriptionId, string profileId)
            {
                var s = Of(subscriptionId);
                s.Profiles.Remove(profileId);
                s.Models.Remove(profileId);
                s.Layouts.Remove(profileId);
            }

            public void SetTempData(string subscriptionId, string sessionId, KeyValues data)
            {
                var temp = Part(Of(subscriptionId).Temp, sessionId);
                foreach (var item in data)
                    temp[item.Key] = item.Value;
            }

            public Dictionary<string, byte[]> GetTempData(string subscriptionId, string sessionId, List<string> keys)
            {
                var temp = Part(Of(subscriptionId).Temp, sessionId);
                return keys.Distinct().Where(temp.ContainsKey).ToDictionary(k => k, k => temp[k]);
            }

            public void DeleteTempData(string subscriptionId, string sessionId)
            {
                Of(subscriptionId).Temp.Remove(sessionId);
            }

            public void SetModelData(string subscriptionId, string profileId, KeyValues data)
            {
                var models = Models(subscriptionId, profileId);
                foreach (var item in data)
                {
                    CreateModel(subscriptionId, profileId, item.Key);
                    var model = models[item.Key];
                    model.ModelData = item.Value;
                    model.ModelSize = item.Value.Length;
                    model.LastAccessed = DateTime.Now;
                }
            }

            public Dictionary<string, byte[]> GetModelData(string subscriptionId, string profileId, List<string> modelIds)
            {
                var found = GetSnapshotData(subscriptionId, profileId, modelIds);
                foreach (var model in found)
                {
                    model.LastAccessed = DateTime.Now;
                    model.UsageCount++;
                }
                return found.ToDictionary(m => m.ModelId, m => m.ModelData);
            }

            public void CreateModel(string subscriptionId, string profileId, string modelId)
            {
                var models = Models(subscriptionId, profileId);
                if (!models.ContainsKey(modelId))
                    models[modelId] = new SnapshotData { ModelId = modelId, Created = DateTime.Now, LastAccessed = DateTime.Now, ModelData = new byte[0] };
            }

            public void DeleteAllModels(string subscriptionId, string profileId)
            {
                Of(subscriptionId).Models.Remove(profileId);
            }

            public void CreateLayout(string subscriptionId, string profileId, string layoutId, string layoutClass, List<ulong> trigrams)
            {
                CreateLayouts(subscriptionId, profileId, new List<LayoutWithTrigrams>
                {
                    new LayoutWithTrigrams { LayoutID = layoutId, LayoutClass = layoutClass, Trigrams = trigrams }
                });
            }

            public void CreateLayouts(string subscriptionId, string profileId, List<LayoutWithTrigrams> layouts)
            {
                var stored = Layouts(subscriptionId, profileId);
                foreach (var layout in layouts)
                    stored[Guid.Parse(layout.LayoutID)] = layout;
            }

            public List<LayoutWithTrigrams> GetLayouts(string subscriptionId, string profileId, List<string> layoutIds)
            {
                var stored = Layouts(subscriptionId, profileId);
                return layoutIds.Select(Guid.Parse).Distinct().Where(stored.ContainsKey).Select(g => stored[g]).ToList();
            }

            public List<LayoutCandidate> SearchLayout(string subscriptionId, string profileId, string layoutClass, ulong[] trigrams)
            {
                var wanted = new HashSet<ulong>(trigrams);
                return Layouts(subscriptionId, profileId).Values
                    .Where(l => l.LayoutClass == layoutClass)
                    .Select(l => new LayoutCandidate
                    {
                        LayoutID = l.LayoutID,
                        TotTriCount = (ushort)l.Trigrams.Count,
                        FoundTriCount = (ushort)l.Trigrams.Count(wanted.Contains)
                    })
                    .Where(c => c.FoundTriCount > 0)
                    .OrderByDescending(c => c.FoundTriCount)
                    .ThenBy(c => c.TotTriCount)
                    .ToList();
            }

            public SnapshotInfo GetSnapshotInfo(string subscriptionId, string profileId)
            {
                return new SnapshotInfo
                {
                    Infos = Models(subscriptionId, profileId).Values.Select(m => new ModelInfo { ModelId = m.ModelId, ModelSize = m.ModelSize }).ToList()
                };
            }

            public List<SnapshotData> GetSnapshotData(string subscriptionId, string profileId, List<string> modelIds)
            {
                var models = Models(subscriptionId, profileId);
                return modelIds.Distinct().Where(models.ContainsKey).Select(id => models[id]).ToList();
            }

            public void SetSnapShotData(string subscriptionId, string profileId, List<SnapshotData> snapshots)
            {
                var models = Models(subscriptionId, profileId);
                foreach (var snapshot in snapshots)
                    models[snapshot.ModelId] = snapshot;
            }
        }
    }

    public class KeyValues : List<KeyValuePair<string, byte[]>>
    {
        public void Add(string key, byte[] value)
        {
            Add(new KeyValuePair<string, byte[]>(key, value));
        }
    }

    [XmlType("layout")]
    public class LayoutWithTrigrams
    {
        [XmlElement("layout_class")]
        public string LayoutClass { get; set; }

        [XmlElement("layout_id")]
        public string LayoutID { get; set; }

        [XmlArray("trigram_set"), XmlArrayItem("trigram")]
        public List<ulong> Trigrams { get; set; }
    }

    public class LayoutCandidate
    {
        public string LayoutID { get; set; }
        public ushort TotTriCount { get; set; }
        public ushort FoundTriCount { get; set; }
    }

    [XmlRoot("snapshot_info_set")]
    public class SnapshotInfo
    {
        [XmlElement("snapshot_info")]
        public List<ModelInfo> Infos { get; set; }
    }

    public class ModelInfo
    {
        [XmlElement("model_id")]
        public string ModelId { get; set; }

        [XmlElement("model_size")]
        public int ModelSize { get; set; }
    }

    public class SnapshotData
    {
        public string ModelId { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastAccessed { get; set; }
        public int UsageCount { get; set; }
        public byte[] ModelData { get; set; }
        public int ModelSize { get; set; }
    }

    public class DirectStorageException : Exception
    {
        public DirectStorageException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
