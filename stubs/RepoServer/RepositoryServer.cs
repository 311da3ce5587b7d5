// Stand-in for the repository server that http mode talks to: listens with HttpListener on the
// prefix given on its command line (default http://127.0.0.1:8085/), reads each POSTed
// RepositoryRequestSet and answers by its action_id. It keeps its data in the in-memory direct
// storage of stubs/, text (profile, model and element data) as it was sent.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CaptureEngines.IEE.DirectStorage;
using IES.Base;
using Repository;

namespace RepoBase
{
    public class RepositoryServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string storageConnection;

        public RepositoryServer(string prefix)
        {
            storageConnection = new SqlConnectionStringBuilder { DataSource = prefix }.ToString();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/";
            using (new RepositoryServer(prefix))
            {
                Console.WriteLine("Repository server stand-in listening on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string answer;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var set = (RepositoryRequestSet)BaseHelper.Deserialize(body, typeof(RepositoryRequestSet));
                // A route built from base_route, action and subscription id ends in the subscription id.
                var segments = context.Request.Url.Segments;
                answer = Answer(set, segments.Length > 2 ? segments.Last() : "1") ?? "";
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                answer = ex.Message;
            }
            byte[] data = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        private string Answer(RepositoryRequestSet set, string subscriptionId)
        {
            var adapter = new DirectStorageAdapter(new basic_conn_data { route = storageConnection, subscription_id = subscriptionId }, null);
            var storage = adapter.DirectStorageManager;
            string requestId = set.request.request_id;
            switch (set.request.action_id)
            {
                case "create_profile":
                    storage.CreateProfile(subscriptionId, set.create_profile.profile_id, Bytes(set.create_profile.profile_data));
                    return null;
                case "alter_profile":
                    storage.AlterProfile(subscriptionId, set.alter_profile.profile_id, Bytes(set.alter_profile.profile_data));
                    return null;
                case "get_profile":
                    var profile = storage.GetProfileData(subscriptionId, set.get_profile.profile_id);
                    return profile == null ? null : Xml(new return_profile { profile_id = set.get_profile.profile_id, profile_data = Text(profile) });
                case "delete_profile":
                    storage.DeleteProfile(subscriptionId, set.delete_profile.profile_id);
                    return null;
                case "get_all_profile_ids":
                    return new XElement("profile_id_set", storage.GetAllProfileIDs(subscriptionId).Select(id => new XElement("profile_id", id))).ToString();
                case "set_temp_data":
                    var elements = new KeyValues();
                    set.set_temp_data.element_set.ForEach(e => elements.Add(e.element_id, Bytes(e.element_data)));
                    storage.SetTempData(subscriptionId, set.set_temp_data.session_id, elements);
                    return null;
                case "get_temp_data":
                    return Xml(new return_temp_data
                    {
                        element_set = storage.GetTempData(subscriptionId, set.get_temp_data.session_id, set.get_temp_data.element_id_set)
                            .Select(e => new element { element_id = e.Key, element_data = Text(e.Value) }).ToList()
                    });
                case "delete_temp_data":
                    storage.DeleteTempData(subscriptionId, set.delete_temp_data.session_id);
                    return null;
                case "set_model_data":
                    var models = new KeyValues();
                    set.set_model_data.model_set.ForEach(m => models.Add(m.model_id, Bytes(m.model_data)));
                    storage.SetModelData(subscriptionId, set.set_model_data.profile_id, models);
                    return null;
                case "get_model_data":
                    return Xml(new return_model_data
                    {
                        model_set = storage.GetModelData(subscriptionId, set.get_model_data.profile_id, set.get_model_data.model_id_set)
                            .Select(m => new model { model_id = m.Key, model_data = Text(m.Value) }).ToList()
                    });
                case "create_layout":
                    var layout = set.create_layout;
                    adapter.SetLayoutID(layout.layout_id, layout.profile_id, requestId, layout.layout_class, layout.trigram_set.ToArray());
                    return null;
                case "create_layouts":
                    return adapter.ImportLayoutsXml(requestId, set.raw_multipart_data);
                case "search_layout":
                    var search = set.search_layout;
                    return Xml(new return_search_layout
                    {
                        layout_candidate_set = adapter.SearchLayoutIds(search.profile_id, requestId, search.layout_class, search.trigram_set.ToArray())
                            .Select(c => new layout_candidate { layout_id = c.LayoutID, total_trigram_count = c.TotTriCount, matching_trigram_count = c.FoundTriCount }).ToList()
                    });
                case "get_layouts":
                    return adapter.GetLayoutsAsXml(set.get_layouts.profile_id, requestId, set.get_layouts.layout_id_set.ToArray());
                case "get_snapshot_info":
                    return adapter.GetSnapShotInfo(set.get_snapshot_info.profile_id, requestId);
                case "get_snapshot_data":
                    return Xml(new return_snapshot_data
                    {
                        snapshot_data_set = storage.GetSnapshotData(subscriptionId, set.get_snapshot_data.profile_id, set.get_snapshot_data.model_id_set)
                            .Select(m => new snapshot_data { created = m.Created, last_accessed = m.LastAccessed, model_id = m.ModelId, usage_counter = (ushort)m.UsageCount, model_data = Text(m.ModelData) }).ToList()
                    });
                case "set_snapshot_data":
                    var snapshots = XmlConvert.DeserializeObject<set_snapshot_data>(set.raw_multipart_data);
                    storage.SetSnapShotData(subscriptionId, snapshots.profile_id, snapshots.snapshot_data_set.Select(s => new SnapshotData
                    {
                        ModelId = s.model_id,
                        Created = s.created,
                        LastAccessed = s.last_accessed,
                        UsageCount = s.usage_count,
                        ModelData = Bytes(s.model_data),
                        ModelSize = Bytes(s.model_data).Length
                    }).ToList());
                    return null;
                default:
                    throw new ArgumentException("Unknown action: " + set.request.action_id);
            }
        }

        private static string Xml(object answer)
        {
            return BaseHelper.Serialize(answer, false).OuterXml;
        }

        private static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text ?? "");
        }

        private static string Text(byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }
    }
}
