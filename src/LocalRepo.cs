/*
 * Serves the IRepo calls from a Feedback database reached through the SqlConnection it is given. A
 * layout search is handed to the base class's WorkInChunks_4 in chunks of up to 500 trigrams. The
 * model cache moves between the static RepoCache.FbParamList and the FB_Params table in both
 * directions. Each move keeps only one profile's parameters that belong to the given relation or
 * are global. Temp pools are stamped with the profile and session and inserted.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using ContSelfAdapt;

namespace Repository
{
    /// <summary>
    /// The repository on a Feedback database (mode "mssql").
    /// </summary>
    public class LocalRepo : LocalRepoBase, IRepo
    {
        /// <summary>
        /// The largest number of trigrams passed to WorkInChunks_4 in one chunk.
        /// </summary>
        private const int TrigramChunkSize = 500;

        public LocalRepo(SqlConnection sqlConnection)
        {
            Fb_DB_Conn = sqlConnection;
        }

        public virtual ILayoutCandidateListElement[] SearchLayoutIds(string profileId, string requestId, ushort layoutClass, ulong[] trigrams)
        {
            return WorkInChunks_4(profileId, layoutClass, trigrams, TrigramChunkSize);
        }

        public virtual void LoadModelCache(string profileId, string requestId, RepoCacheState cacheState, string relation)
        {
            // The AppName filter is part of the table query. The ToList before IsCachedFor makes
            // that GUID check run in memory over the rows already read.
            RepoCache.FbParamList = GetContext().FB_Params.Where(p => p.AppName == profileId).ToList()
                .Where(p => IsCachedFor(p, relation)).ToList();
            // Every loaded parameter gets Key5 set to inDB, which marks it as read from the
            // database.
            RepoCache.FbParamList.ForEach(p => p.Key5 = CacheParamState.inDB);
        }

        public void SaveModelCache(string profileId, string requestId, RepoCacheState cacheState, string relation)
        {
            // For any state other than IdentifyRequest_LayoutDone, nothing is written.
            if (cacheState != RepoCacheState.IdentifyRequest_LayoutDone)
                return;

            using (var scope = StartTransaction())
            {
                var context = GetContext();
                foreach (var par in RepoCache.FbParamList.Where(p => p.AppName == profileId && IsCachedFor(p, relation)))
                    SqlWriteModel(par, context);
                context.SubmitChanges();
                // Complete is reached only after every SqlWriteModel call and SubmitChanges have
                // returned, so a throw in any of them skips it.
                scope.Complete();
            }
        }

        /// <summary>
        /// The parameters of the relation and the global ones (Key1 not a GUID), as ProdRepo.SaveModelCache splits them.
        /// </summary>
        private static bool IsCachedFor(FB_Param p, string relation)
        {
            Guid parsed;
            // With relation equal to G, Key1 G is kept and Key1 "currency" is kept as global. A
            // Key1 holding any other GUID is dropped. A null Key1 is kept only when relation is
            // null too, because null == null.
            return p.Key1 == relation || (p.Key1 != null && !Guid.TryParse(p.Key1, out parsed));
        }

        public virtual void SaveTemp(string profileId, string sessionId, string requestId, Dictionary<TmpDataType, FB_TempPool> tpDict)
        {
            var context = GetContext();
            foreach (var pool in tpDict.Values)
            {
                // Every pool is overwritten with this profile and session; the dictionary's keys
                // are not used.
                pool.AppName = profileId;
                pool.Ref = sessionId;
                context.FB_TempPools.InsertOnSubmit(pool);
            }
            context.SubmitChanges();
        }
    }
}
