/*
 * Checks the SQL-based LocalRepo and DummyRepo by writing rows straight into a
 * FeedbackDBDataContext, building a repository over the same connection, and comparing what it
 * finds, loads or stores with rows read back through a new data context. Searches are compared as
 * "layout found/total" rankings, so order counts. The model cache tests work on the static
 * RepoCache.FbParamList: LoadModelCache fills it and SaveModelCache writes it, so each test sets
 * or reads that list rather than a return value.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using ContSelfAdapt;
using IES.Base;
using Xunit;

namespace Repository.Tests
{
    public class LocalRepoTests
    {
        private const string Req = "req";
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test gets a Data Source
        /// name with a Guid of its own.
        /// </summary>
        private readonly SqlConnection connection = new SqlConnection("Data Source=feedback-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// big and small are version-1 relations with five and three trigrams; other holds three
        /// trigrams with no version.
        /// </summary>
        private readonly Guid big = Guid.NewGuid(), small = Guid.NewGuid(), other = Guid.NewGuid();

        /// <summary>The host's part: trigrams of three layouts of profile p in FB_RelTris.</summary>
        private LocalRepo WithLayouts()
        {
            var context = new FeedbackDBDataContext(connection);
            foreach (var t in new long[] { 1, 2, 3, 4, 5 })
                context.FB_RelTris.InsertOnSubmit(new FB_RelTri { AppName = "p", Version = 1, Trigram = t, Relation = big });
            foreach (var t in new long[] { 1, 2, 3 })
                context.FB_RelTris.InsertOnSubmit(new FB_RelTri { AppName = "p", Version = 1, Trigram = t, Relation = small });
            // These rows of other have a null Version, and WorkInChunks_4 reaches them by asking
            // for class 0.
            foreach (var t in new long[] { 1, 2, 3 })
                context.FB_RelTris.InsertOnSubmit(new FB_RelTri { AppName = "p", Version = null, Trigram = t, Relation = other });
            // Rows reach the store only here, before the repository that reads them is made.
            context.SubmitChanges();
            return RepoFactory.CreateLocalRepo(connection);
        }

        /// <summary>
        /// Guid.Parse takes both the dashed and the N form, so the text doesn't depend on which one
        /// LayoutID carries; found comes before total, e.g. "&lt;guid&gt; 3/5".
        /// </summary>
        private static string[] Ranking(ILayoutCandidateListElement[] found)
        {
            return found.Select(f => Guid.Parse(f.LayoutID) + " " + f.FoundTriCount + "/" + f.TotTriCount).ToArray();
        }

        [Fact]
        public void SearchLayoutIds_RanksTheLayoutsOfTheClassByFoundThenTotalTrigrams()
        {
            // The mssql identifier gives a LocalRepo; WithLayouts is then called only for its
            // rows, and the repository it returns goes unused.
            var repo = (LocalRepo)RepoFactory.CreateRepo(new basic_conn_data { identifier = "mssql", route = connection.ConnectionString });
            WithLayouts();
            // For trigrams 1, 2, 3 and 9 in class 1, small has 3 of its 3 and big 3 of its 5, and
            // 9 matches none; other is no class-1 layout. With found counts equal, the smaller
            // total ranks first.
            var expected = new[] { small + " 3/3", big + " 3/5" };

            Assert.Equal(expected, Ranking(repo.SearchLayoutIds("p", Req, 1, new ulong[] { 1, 2, 3, 9 })));
            // WorkInChunks with 2 as its last argument and SingleChunk_1 must give the very same
            // ranking.
            Assert.Equal(expected, Ranking(repo.WorkInChunks("p", 1, new ulong[] { 1, 2, 3, 9 }, 2)));
            Assert.Equal(expected, Ranking(repo.SingleChunk_1("p", 1, new ulong[] { 1, 2, 3, 9 })));
            // An unknown profile gives an empty array rather than null, which Assert.Empty would
            // refuse.
            Assert.Empty(repo.SearchLayoutIds("q", Req, 1, new ulong[] { 1 }));
        }

        [Fact]
        public void WorkInChunks_4_AddsUpTheCountsOfEveryChunkAndTakesClassZeroForNone()
        {
            var repo = WithLayouts();
            // big holds all five trigrams, so its counts from the separate chunks must add up to
            // 5/5, which ranks it above small's 3/3.
            var found = repo.WorkInChunks_4("p", 1, new ulong[] { 4, 1, 5, 2, 3 }, 2);
            Assert.Equal(new[] { big + " 5/5", small + " 3/3" }, Ranking(found));
            // Class 0 with trigrams 1 and 3 finds only the versionless other, with 2 of its 3; big
            // and small, both version 1, are left out.
            Assert.Equal(new[] { other + " 2/3" }, Ranking(repo.WorkInChunks_4("p", 0, new ulong[] { 1, 3 }, 1)));
        }

        [Fact]
        public void ModelCache_LoadsTheRelationAndGlobalRowsAndWritesThemBack()
        {
            string layout = big.ToString();
            var context = new FeedbackDBDataContext(connection);
            // One row of big, one whose Key1 is no layout id, one of small, and one of profile q
            // under big.
            context.FB_Params.InsertOnSubmit(new FB_Param { AppName = "p", Key1 = layout, Key2 = "amount", Conf = 1 });
            context.FB_Params.InsertOnSubmit(new FB_Param { AppName = "p", Key1 = "currency", Key2 = "eur" });
            context.FB_Params.InsertOnSubmit(new FB_Param { AppName = "p", Key1 = small.ToString(), Key2 = "date" });
            context.FB_Params.InsertOnSubmit(new FB_Param { AppName = "q", Key1 = layout, Key2 = "foreign" });
            context.SubmitChanges();
            var repo = RepoFactory.CreateLocalRepo(connection);

            // For p and big only amount (the relation's row) and eur (the non-layout row) come in,
            // each marked inDB in Key5; date belongs to small and foreign to q.
            repo.LoadModelCache("p", Req, RepoCacheState.IdentifyRequest_LayoutDone, layout);
            Assert.Equal(new[] { "amount", "eur" }, RepoCache.FbParamList.Select(p => p.Key2).OrderBy(k => k));
            Assert.All(RepoCache.FbParamList, p => Assert.Equal(CacheParamState.inDB, p.Key5));

            RepoCache.FbParamList.Single(p => p.Key2 == "amount").Conf = 7;
            RepoCache.FbParamList.Add(new FB_Param { AppName = "p", Key1 = layout, Key2 = "total" });
            // Saving must update amount's Conf in place and insert total, and the date row, never
            // loaded, stays.
            repo.SaveModelCache("p", Req, RepoCacheState.IdentifyRequest_LayoutDone, layout);

            var stored = new FeedbackDBDataContext(connection).FB_Params.Where(p => p.AppName == "p").ToList();
            Assert.Equal(new[] { "amount", "date", "eur", "total" }, stored.Select(p => p.Key2).OrderBy(k => k));
            Assert.Equal(7, stored.Single(p => p.Key2 == "amount").Conf);
            // The inDB mark set on load is never written into the stored rows.
            Assert.All(stored, p => Assert.Null(p.Key5));
        }

        [Fact]
        public void SaveTempAndTransmitLog_StoreTempPoolsOfTheProfile()
        {
            var repo = RepoFactory.CreateLocalRepo(connection);
            repo.SaveTemp("p", "session", Req, new Dictionary<TmpDataType, FB_TempPool>
            {
                { TmpDataType.DT_RCEngineInputTPType, new FB_TempPool { Source = 0, PoolChar = "full text" } },
            });
            // Session comes before profile here, the other way round from SaveTemp; the log is
            // stored as a pool of the same session and profile with Source 3, next to the saved
            // pool with Source 0.
            repo.TransmitCSAlog2Analyse("session", "p", "log text");

            var pools = new FeedbackDBDataContext(connection).FB_TempPools.Where(t => t.AppName == "p" && t.Ref == "session").ToList();
            Assert.Equal(new[] { "full text:0", "log text:3" }, pools.Select(t => t.PoolChar + ":" + t.Source).OrderBy(s => s));
        }

        [Fact]
        public void DummyRepo_FindsNothingAndStoresNothing()
        {
            var dummy = new DummyRepo();
            // RepoCache is static, so the list is set here to show LoadModelCache leaving its
            // single entry alone.
            RepoCache.FbParamList = new List<FB_Param> { new FB_Param { AppName = "p" } };
            dummy.LoadModelCache("p", Req, RepoCacheState.IdentifyRequest_LayoutDone, "Glo");
            Assert.Single(RepoCache.FbParamList);
            Assert.Empty(dummy.SearchLayoutIds("p", Req, 1, new ulong[] { 1 }));
            dummy.SaveTemp("p", "session", Req, new Dictionary<TmpDataType, FB_TempPool> { { TmpDataType.DT_RCEngineInputTPType, new FB_TempPool() } });
            // DummyRepo's SaveTemp writes nothing to the context that GetContext hands out.
            Assert.Empty(dummy.GetContext().FB_TempPools);
        }
    }
}
