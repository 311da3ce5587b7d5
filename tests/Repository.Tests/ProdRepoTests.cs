/*
 * Runs ProdRepo, made through RepoFactory, in two modes: http against a RepositoryServer and
 * direct SQL. Each Theory runs once per mode, so both modes must store and give back the same
 * data. ServerFixture starts one server on a free loopback port for the whole class; Conn builds a
 * connection for a mode on a per-test subscription id, and Repo turns it into a ProdRepo. Several
 * tests set the static RepoCache.FbParamList before SaveModelCache or read it after
 * LoadModelCache. The assembly attribute runs the tests one at a time, so no two of them touch
 * that shared list at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using ContSelfAdapt;
using IES.Base;
using RepoBase;
using Repository;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Repository.Tests
{
    /// <summary>The repository server stand-in on a free loopback port.</summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Ends in a slash, as an HttpListener prefix must; Conn passes it as base_route.
        /// </summary>
        public readonly string Url;
        private readonly RepositoryServer server;

        public ServerFixture()
        {
            // Port 0 makes the system choose a free port; the probe is stopped again before the
            // server starts, which frees the port for the server's listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server = new RepositoryServer(Url);
        }

        /// <summary>
        /// Closes the server's listener once xUnit is done with the class.
        /// </summary>
        public void Dispose() { server.Dispose(); }
    }

    /// <summary>
    /// Through IClassFixture xUnit builds one ServerFixture, and so one server, for all tests here
    /// and passes it to each test's constructor.
    /// </summary>
    public class ProdRepoTests : IClassFixture<ServerFixture>
    {
        private const string Req = "req";
        private readonly ServerFixture fixture;
        /// <summary>
        /// A new class instance per test gives each test its own subscription id.
        /// </summary>
        private readonly string subscription = Guid.NewGuid().ToString("N");

        public ProdRepoTests(ServerFixture fixture) { this.fixture = fixture; }

        /// <summary>A connection of the mode on a subscription of its own, so every test starts empty.</summary>
        private basic_conn_data Conn(string mode, string seed = "seed", bool compress = true, bool encrypt = true)
        {
            // Repo passes only mode and seed, so every repository in these tests works with
            // compress and encrypt on.
            var conn = new basic_conn_data { subscription_id = subscription, data_seed = seed, compress = compress, encrypt = encrypt };
            if (mode == "http")
            {
                conn.identifier = "http";
                conn.base_route = fixture.Url;
            }
            else
            {
                // Any mode but http ends here, with the direct SQL identifier and a route instead
                // of a base_route.
                conn.identifier = "repConnMssqlDirect";
                conn.route = "Data Source=direct-tests";
            }
            return conn;
        }

        /// <summary>
        /// The cast throws if the factory gives anything other than a ProdRepo for the mode.
        /// </summary>
        private ProdRepo Repo(string mode, string seed = "seed") { return (ProdRepo)RepoFactory.CreateRepo(Conn(mode, seed)); }

        private static FB_Param Par(string profile, string relation, string field)
        {
            return new FB_Param { AppName = profile, Key1 = relation, Key2 = field };
        }

        private static string[] Fields(IModelBlobElement model, string seed)
        {
            // Sorted so assertions don't depend on the order in which a model keeps its fields.
            return RepoTools.GetModelFieldNames(model, seed).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void CreateRepo_GivesTheRepositoryOfTheIdentifier()
        {
            // With no client_info_location an http connection is HttpLocal; "remote" there makes
            // it HttpRemote.
            Assert.Equal(RepositoryTypes.HttpLocal, Repo("http").RepositoryType);
            var remote = Conn("http");
            remote.client_info_location = "remote";
            Assert.Equal(RepositoryTypes.HttpRemote, ((ProdRepo)RepoFactory.CreateRepo(remote)).RepositoryType);
            Assert.Equal(RepositoryTypes.DirectSql, Repo("direct").RepositoryType);
            // mssql gives a LocalRepo, not a ProdRepo, and an unknown identifier such as ftp
            // throws.
            Assert.IsType<LocalRepo>(RepoFactory.CreateRepo(new basic_conn_data { identifier = "mssql", route = "Data Source=feedback" }));
            Assert.Throws<ArgumentOutOfRangeException>(() => RepoFactory.CreateRepo(new basic_conn_data { identifier = "ftp" }));
        }

        [Fact]
        public void CreateSqlConnection_TakesLocationBeforeRouteAndCredentialsWithAnOption()
        {
            var conn = new basic_conn_data { client_info_location = "host", client_info_subject = "Feedback", route = "Data Source=other" };
            // client_info_location wins over route: host and the subject end up in the connection
            // string, and no credential is set.
            var byLocation = RepoFactory.CreateSqlConnection(conn);
            Assert.Contains("host", byLocation.ConnectionString);
            Assert.Contains("Feedback", byLocation.ConnectionString);
            Assert.Null(byLocation.Credential);

            // With route alone and client_info_option sql, user and password become a
            // SqlCredential; with neither location nor route the call throws.
            var byRoute = RepoFactory.CreateSqlConnection(new basic_conn_data { route = "Data Source=other", client_info_option = "sql", user = "u", password = "pw" });
            Assert.Contains("other", byRoute.ConnectionString);
            Assert.Equal("u", byRoute.Credential.UserId);

            Assert.Throws<ArgumentOutOfRangeException>(() => RepoFactory.CreateSqlConnection(new basic_conn_data()));
        }

        [Theory, InlineData("http"), InlineData("direct")]
        public void Profiles_AreStoredWrappedReadUpdatedListedAndDeleted(string mode)
        {
            var repo = Repo(mode);
            repo.SetProfileBlob("p", Req, new byte[] { 1, 2, 3 });
            // Bytes come back as set, and UpdateProfileBlob replaces them entirely, even with a
            // shorter array.
            Assert.Equal(new byte[] { 1, 2, 3 }, repo.GetProfileBlob("p", Req));
            repo.UpdateProfileBlob("p", Req, new byte[] { 4, 5 });
            Assert.Equal(new byte[] { 4, 5 }, repo.GetProfileBlob("p", Req));
            // Only this test's subscription is listed, so p is the only id.
            Assert.Equal(new[] { "p" }, repo.GetAllProfileIds(Req));

            // Encrypted with the connection's seed: another seed can't unwrap it.
            Assert.Throws<IOException>(() => Repo(mode, "other seed").GetProfileBlob("p", Req));

            repo.DeleteProfileBlob("p", Req);
            // After the delete the subscription lists no profile at all.
            Assert.Empty(repo.GetAllProfileIds(Req));
        }

        [Theory, InlineData("http"), InlineData("direct")]
        public void Layouts_AreStoredSearchedReadImportedAndListed(string mode)
        {
            var repo = Repo(mode);
            string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString(), c = Guid.NewGuid().ToString();
            // a and b are class 1 with four and two trigrams; c is class 2 with three.
            repo.SetLayoutID(a, "p", Req, 1, new ulong[] { 10, 11, 12, 13 });
            repo.SetLayoutID(b, "p", Req, 1, new ulong[] { 10, 11 });
            repo.SetLayoutID(c, "p", Req, 2, new ulong[] { 10, 11, 12 });

            // With 10, 11, 12 and 99 in class 1, a has 3 of its 4 and b has 2 of its 2, and c is
            // left out by class; a comes first because the found count ranks before the share
            // found.
            var found = repo.SearchLayoutIds("p", Req, 1, new ulong[] { 10, 11, 12, 99 });
            // Ids are compared through Guid.Parse, so the format the repository returns them in
            // doesn't matter.
            Assert.Equal(new[] { a, b }, found.Select(f => Guid.Parse(f.LayoutID).ToString()));
            Assert.Equal(new ushort[] { 3, 2 }, found.Select(f => f.FoundTriCount));
            Assert.Equal(new ushort[] { 4, 2 }, found.Select(f => f.TotTriCount));

            // c is asked for in N form, without dashes, and is still found with its class and
            // trigrams.
            var layout = repo.GetLayouts("p", Req, new[] { Guid.Parse(c).ToString("N") }).Single();
            Assert.Equal(2, layout.LayoutClass);
            Assert.Equal(new ulong[] { 10, 11, 12 }, layout.TrigramSet);
            // GetLayoutsAsXml writes each trigram as an element of its own, 13 among a's.
            Assert.Contains("<trigram>13</trigram>", repo.GetLayoutsAsXml("p", Req, new[] { a }));

            string imported = Guid.NewGuid().ToString("N");
            // CreateLayoutIDs takes create_layouts XML as it stands; its one layout, class 3 with
            // trigram 7, must then be found by id and by a class-3 search.
            repo.CreateLayoutIDs("p", Req, "<create_layouts><profile_id>p</profile_id><layout_set><layout><layout_class>3</layout_class>"
                + "<layout_id>" + imported + "</layout_id><trigram_set><trigram>7</trigram></trigram_set></layout></layout_set></create_layouts>");
            Assert.Equal(new ulong[] { 7 }, repo.GetLayouts("p", Req, new[] { imported }).Single().TrigramSet);
            Assert.Equal(imported, Guid.Parse(repo.SearchLayoutIds("p", Req, 3, new ulong[] { 7 }).Single().LayoutID).ToString("N"));

            // A model blob under a and one under Glo, each a single byte, are set only to feed
            // GetAllLayoutIds.
            repo.SetModelBlobs("p", Req, new IModelBlobElement[] { new ModelBlobElement { Key = a, Value = new byte[] { 1 } }, new ModelBlobElement { Key = "Glo", Value = new byte[] { 1 } } });
            // Only a is listed, in N form: b, c and the imported layout have no model blob, and
            // Glo is not listed.
            Assert.Equal(new[] { Guid.Parse(a).ToString("N") }, repo.GetAllLayoutIds("p", Req));
        }

        [Theory, InlineData("http"), InlineData("direct")]
        public void ModelBlobs_AreStoredReadResetThinnedAndListed(string mode)
        {
            var repo = Repo(mode);
            string layout = Guid.NewGuid().ToString();
            // Three fields under one layout id, serialized with the repository's own DataSeed so
            // that GetModelBlobs and Fields can unwrap them.
            var pars = new List<FB_Param> { Par("p", layout, "amount"), Par("p", layout, "date"), Par("p", layout, "total") };
            repo.SetModelBlobs("p", Req, new IModelBlobElement[]
            {
                new ModelBlobElement { Key = layout, Value = RepoTools.SerializeBin(pars, repo.DataSeed) },
                new ModelBlobElement { Key = "other", Value = RepoTools.SerializeBin(pars, repo.DataSeed) },
            });
            Assert.Equal(new[] { "amount", "date", "total" }, Fields(repo.GetModelBlobs("p", Req, new[] { layout }).Single(), repo.DataSeed));
            // The ordering puts other last, so the expected order is the layout id, then other.
            Assert.Equal(new[] { layout, "other" }, repo.GetAllModelIds("p", Req).OrderBy(id => id == "other"));

            // RemoveModelFields drops date and total from the layout's model and leaves amount
            // alone.
            repo.RemoveModelFields("p", Req, new[] { layout }, new[] { "date", "total" });
            Assert.Equal(new[] { "amount" }, Fields(repo.GetModelBlobs("p", Req, new[] { layout }).Single(), repo.DataSeed));

            repo.ResetLayout("p", Req, layout);
            // ResetLayout keeps the layout's blob, since Single still finds it, but empties its
            // parameter list; the model named other keeps all three fields.
            Assert.Empty(RepoTools.ExtractParList(repo.GetModelBlobs("p", Req, new[] { layout }).Single(), repo.DataSeed));
            Assert.Equal(3, Fields(repo.GetModelBlobs("p", Req, new[] { "other" }).Single(), repo.DataSeed).Length);
        }

        [Theory, InlineData("http"), InlineData("direct")]
        public void ModelCache_OfARelationAndTheGlobalOnes_IsSavedAndLoaded(string mode)
        {
            var repo = Repo(mode);
            string layout = Guid.NewGuid().ToString(), otherLayout = Guid.NewGuid().ToString();
            RepoCache.FbParamList = new List<FB_Param> { Par("p", layout, "amount"), Par("p", "currency", "eur"), Par("p", otherLayout, "date"), Par("q", layout, "foreign") };
            // The save takes p's rows: amount under the layout, and eur, whose Key1 is no layout
            // id; date under otherLayout and q's foreign row stay out.
            repo.SaveModelCache("p", Req, RepoCacheState.IdentifyRequest_LayoutDone, layout);

            // Clearing the static list shows that Load fills it from the repository, not from what
            // Save left in it.
            RepoCache.FbParamList = null;
            repo.LoadModelCache("p", Req, RepoCacheState.IdentifyRequest_LayoutDone, layout);
            Assert.Equal(new[] { "amount", "eur" }, RepoCache.FbParamList.Select(p => p.Key2).OrderBy(k => k));
            // The save made two models, Glo for eur and one named by the layout id; otherLayout
            // got none.
            Assert.Equal(new[] { "Glo", layout }, repo.GetAllModelIds("p", Req).OrderBy(id => id != "Glo"));
        }

        [Theory, InlineData("http"), InlineData("direct")]
        public void TempData_OfASession_IsSavedReadAndDeleted(string mode)
        {
            var repo = Repo(mode);
            // Two pools keyed by type, the second by a type value of 3 cast from a number.
            repo.SaveTemp("p", "session", Req, new Dictionary<TmpDataType, FB_TempPool>
            {
                { TmpDataType.DT_RCEngineInputTPType, new FB_TempPool { Source = (byte)TmpDataType.DT_RCEngineInputTPType, PoolChar = "full text" } },
                { (TmpDataType)3, new FB_TempPool { Source = 3, PoolChar = "log" } },
            });
            var temp = repo.GetTemp("p", "session", Req);
            Assert.Equal("full text", temp[TmpDataType.DT_RCEngineInputTPType].PoolChar);
            Assert.Equal("log", temp[(TmpDataType)3].PoolChar);
            // After SaveTemp the session holds blobs under the keys p and FullText.
            Assert.Equal(new[] { "FullText", "p" }, repo.GetTempBlobs("p", "session", Req, new[] { "p", "FullText" }).Select(t => t.Key).OrderBy(k => k));

            repo.SetTempBlobs("p", "session", Req, new ITempBlobElement[] { new TempBlobElement { Key = "raw", Value = new byte[] { 9, 8 } } });
            // A blob set with SetTempBlobs comes back byte for byte.
            Assert.Equal(new byte[] { 9, 8 }, repo.GetTempBlobs("p", "session", Req, new[] { "raw" }).Single().Value);
            using (var foreign = new MemoryStream())
            {
                // Overwrites the p blob with a BinaryFormatter dictionary of strings instead of
                // pools; GetTemp must then throw SerializationException rather than give that
                // back.
                new BinaryFormatter().Serialize(foreign, new Dictionary<TmpDataType, string> { { (TmpDataType)3, "log" } });
                repo.SetTempBlobs("p", "session", Req, new ITempBlobElement[] { new TempBlobElement { Key = "p", Value = foreign.ToArray() } });
            }
            Assert.Throws<SerializationException>(() => repo.GetTemp("p", "session", Req));

            // DeleteTemp takes session before profile; after it GetTemp gives an empty dictionary,
            // not null.
            repo.DeleteTemp("session", "p", Req);
            Assert.Empty(repo.GetTemp("p", "session", Req));
        }

        [Theory, InlineData("http"), InlineData("direct")]
        public void Snapshots_GiveInfoAndDataAndAreImported(string mode)
        {
            var repo = Repo(mode);
            string layout = Guid.NewGuid().ToString();
            RepoCache.FbParamList = new List<FB_Param> { Par("p", layout, "amount") };
            // One relation row is saved so the snapshot has a model under the layout id.
            repo.SaveModelCache("p", Req, RepoCacheState.IdentifyRequest_LayoutDone, layout);

            var info = repo.GetSnapShotInfo("p", Req);
            Assert.Contains("<model_id>" + layout + "</model_id>", info);
            // model_size must be a positive whole number.
            Assert.Matches("<model_size>[1-9][0-9]*</model_size>", info);

            string data = repo.GetSnapShotData("p", Req, new[] { layout });
            // The snapshot data names the count usage_count.
            Assert.Contains("<usage_count>", data);
            // 20 is the length of "</snapshot_data_set>", so the cut keeps the whole element from
            // its opening tag through its closing tag.
            int start = data.IndexOf("<snapshot_data_set"), end = data.IndexOf("</snapshot_data_set>") + 20;
            // The cut element is wrapped as set_snapshot_data for profile q; the copy must give
            // back amount when read with the same seed.
            repo.SetSnapShotData("q", Req, "<set_snapshot_data><profile_id>q</profile_id>" + data.Substring(start, end - start) + "</set_snapshot_data>");
            Assert.Equal(new[] { "amount" }, Fields(repo.GetModelBlobs("q", Req, new[] { layout }).Single(), repo.DataSeed));
            // ImportSnapshotXml has no profile argument and takes r from the XML, so r gets the
            // layout's model.
            repo.ImportSnapshotXml(Req, "<set_snapshot_data><profile_id>r</profile_id>" + data.Substring(start, end - start) + "</set_snapshot_data>");
            Assert.Equal(new[] { layout }, repo.GetAllModelIds("r", Req));
        }

        [Theory, InlineData("http"), InlineData("direct")]
        public void ExportData_ThenImportData_CopiesProfileLayoutsAndModels(string mode)
        {
            var repo = Repo(mode);
            // GetTempFileName creates an empty file, which is given to ExportData as its target.
            string layout = Guid.NewGuid().ToString(), file = Path.GetTempFileName();
            repo.SetProfileBlob("p", Req, new byte[] { 1, 2 });
            repo.SetLayoutID(layout, "p", Req, 1, new ulong[] { 5, 6 });
            RepoCache.FbParamList = new List<FB_Param> { Par("p", layout, "amount"), Par("p", "currency", "eur") };
            repo.SaveModelCache("p", Req, RepoCacheState.IdentifyRequest_LayoutDone, layout);
            for (int read = 0; read < 300; read++)
                repo.GetModelBlobs("p", Req, new[] { layout });

            // All of p goes out to the file and comes back in under the new profile name copy.
            repo.ExportData("p", Req, file);
            repo.ImportData("copy", Req, file);

            // copy must have the profile bytes, the layout with trigrams 5 and 6 and, once loaded,
            // both amount and eur.
            Assert.Equal(new byte[] { 1, 2 }, repo.GetProfileBlob("copy", Req));
            Assert.Equal(new[] { Guid.Parse(layout).ToString("N") }, repo.GetAllLayoutIds("copy", Req));
            Assert.Equal(new ulong[] { 5, 6 }, repo.GetLayouts("copy", Req, new[] { layout }).Single().TrigramSet);
            repo.LoadModelCache("copy", Req, RepoCacheState.IdentifyRequest_LayoutDone, layout);
            Assert.Equal(new[] { "amount", "eur" }, RepoCache.FbParamList.Select(p => p.Key2).OrderBy(k => k));
            File.Delete(file);
        }

        [Theory, InlineData("http"), InlineData("direct")]
        public void ImportData_RefusesABadArchiveAndRemovesTheProfile(string mode)
        {
            var repo = Repo(mode);
            string file = Path.GetTempFileName();
            // An archive whose only entry, profile, holds one byte.
            using (var zip = new ProjectZipContainer(file, false))
            using (var profile = zip.GetItemStream("profile"))
                profile.WriteByte(1);
            // Assert.Throws checks the exact type, so ImportData must fail with a plain Exception,
            // and p must not be left behind.
            Assert.Throws<Exception>(() => repo.ImportData("p", Req, file));
            Assert.Empty(repo.GetAllProfileIds(Req));
            repo.SetProfileBlob("kept", Req, new byte[] { 7 });
            // A failed import into an existing profile leaves that profile's blob as it was.
            Assert.Throws<Exception>(() => repo.ImportData("kept", Req, file));
            Assert.Equal(new byte[] { 7 }, repo.GetProfileBlob("kept", Req));

            using (var zip = new ProjectZipContainer(file, false))
            {
                // The second archive has entries named profile, info and data_bad, each holding an
                // empty snapshot_info_set.
                foreach (var name in new[] { "profile", "info", "data_bad" })
                    using (var entry = new StreamWriter(zip.GetItemStream(name)))
                        entry.Write("<snapshot_info_set />");
            }
            var refused = Assert.Throws<Exception>(() => repo.ImportData("p", Req, file));
            // Here the plain Exception carries a FormatException inside, and kept is still the
            // only profile.
            Assert.IsType<FormatException>(refused.InnerException);
            Assert.Equal(new[] { "kept" }, repo.GetAllProfileIds(Req));
            File.Delete(file);
        }

        [Theory, InlineData("http"), InlineData("direct")]
        public void DeleteLearningData_KeepsOnlyTheProfile(string mode)
        {
            var repo = Repo(mode);
            string layout = Guid.NewGuid().ToString();
            repo.SetProfileBlob("p", Req, new byte[] { 3 });
            repo.SetLayoutID(layout, "p", Req, 1, new ulong[] { 5 });
            repo.SetModelBlobs("p", Req, new IModelBlobElement[] { new ModelBlobElement { Key = layout, Value = new byte[] { 1 } } });

            // DeleteLearningData must remove the layout and its model and leave the profile blob.
            repo.DeleteLearningData("p", Req);

            Assert.Equal(new byte[] { 3 }, repo.GetProfileBlob("p", Req));
            Assert.Empty(repo.GetAllModelIds("p", Req));
            // The layout is gone too, so a search for its trigram finds nothing.
            Assert.Empty(repo.SearchLayoutIds("p", Req, 1, new ulong[] { 5 }));
        }
    }
}
