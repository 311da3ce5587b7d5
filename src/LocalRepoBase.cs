using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Linq;
using System.Transactions;
using ContSelfAdapt;
using System.Data.Common;
using System.Data.SqlClient;

namespace Repository
{
    public class LocalRepoBase
    {
        public SqlConnection Fb_DB_Conn;
        protected FeedbackDBDataContext fbContext;
        public string LayoutID { get; set; }
        public ushort TotTriCount { get; set; }
        public ushort FoundTriCount { get; set; }

        /// <summary>
        /// This property is not read by StartTransaction; the parameterless overload uses 3
        /// minutes.
        /// </summary>
        public TimeSpan TransactionTimeout { get; set; } = TimeSpan.FromMinutes(10);

        public TransactionScope StartTransaction() { return StartTransaction(3); }
        public TransactionScope StartTransaction(int timeoutMinutes)
        {
            // Required joins an ambient transaction if one exists, so nested calls share one
            // commit.
            return new TransactionScope(TransactionScopeOption.Required,
                         new TransactionOptions()
                         {
                             IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
                             Timeout = TimeSpan.FromMinutes(timeoutMinutes)
                         });
        }

        public FeedbackDBDataContext GetContext() { return GetContext(null); }
        public FeedbackDBDataContext GetContext(DbTransaction trans)
        {
            // With a transaction, the context uses the transaction's connection, so its queries
            // run inside that transaction.
            var conn = trans == null ? (DbConnection)Fb_DB_Conn : trans.Connection;
            // The feedback databases are checked before the context is built, whichever connection
            // is used.
            Project.FB_DBsExist(conn, trans);
            var context = new FeedbackDBDataContext(conn);
            if (trans != null)
                context.Transaction = trans;
            return context;
        }

        // https://stackoverflow.com/questions/37544951/why-are-sql-statements-throwing-entity-sql-exceptions-in-linqpad-5
        // When a datatable or table is returned by linqpad and the method later called again, 
        // the entities may be polluted/ dirty. A new data context representing a new database connection must be used
        // to obtain pristine rows that have zero pollution.


        [Obsolete("Repo***.GetSharedContext() is deprecated due possible MemoryLeaks and MSDN advices, please, use Repo***.GetContext() instead.")]
        public FeedbackDBDataContext GetSharedContext(DbTransaction trans = null)
        {
            // The shared context is built once and reused; a later transaction argument replaces
            // the one it held.
            if (fbContext == null)
            {
                fbContext = new FeedbackDBDataContext(Fb_DB_Conn);
                Project.FB_DBsExist(Fb_DB_Conn, null);
            }
            if (trans != null) fbContext.Transaction = trans;
            return fbContext;
        }



        public ILayoutCandidateListElement[] WorkInChunks_4(string ProfileId, ushort LayoutClass, ulong[] Trigrams, int ChunkSize)
        {
            // Trigrams arrive as ulong but are compared as long; Convert.ToInt64 throws
            // OverflowException for any value above long.MaxValue.
            var Sub_ActTris = Trigrams.Select(t => Convert.ToInt64(t)).ToList();
            var found = new Dictionary<Guid, int>();
            var FadeLevel = new Dictionary<Guid, int[]>();

            var db = GetContext();
            for (var i = 0; i < Sub_ActTris.Count; i += ChunkSize)
            {
                // The last chunk is cut to what is left: with 1050 trigrams and ChunkSize 500 the
                // ranges are 0..499, 500..999 and 1000..1049. ChunkSize must be positive, or the
                // loop never advances.
                var Sub_ActTri = Sub_ActTris.GetRange(i, Math.Min(ChunkSize, Sub_ActTris.Count - i));

                // LayoutClass 0 also matches rows whose Version is null; any other class must
                // match exactly. Total counts all rows of the relation with no AppName or Version
                // filter.
                var res = from r in db.FB_RelTris
                          where r.AppName == ProfileId
                            && (LayoutClass == 0 ? r.Version == 0 || r.Version == null : r.Version == LayoutClass)
                            && Sub_ActTri.Contains(r.Trigram)
                          group r by r.Relation into g
                          select new { Relation = g.Key, Found = g.Count(), Total = db.FB_RelTris.Where(r => r.Relation == g.Key).Count(), MinIndex = g.Min(k => k.RT_Id) };

                foreach (var item in res)
                {
                    // A relation matched in several chunks gets its counts added up, so three hits
                    // in one chunk and two in the next give FoundTriCount 5.
                    if (found.Keys.Contains(item.Relation))
                    {
                        found[item.Relation] += item.Found;
                        FadeLevel[item.Relation][1] = Math.Min(FadeLevel[item.Relation][1], item.MinIndex);
                    }
                    else
                    {
                        found[item.Relation] = item.Found;
                        FadeLevel[item.Relation] = new int[] { item.Total, item.MinIndex };
                    }
                }
            }
            // Chunk results are merged per relation: Found is summed over chunks, Total is taken
            // from the first chunk that hit the relation, since it does not depend on which
            // trigrams matched, and MinIndex is the lowest over all chunks. The final
            // OrderByDescending/ThenBy re-sorts everything, so only MinIndex survives as a
            // tie-breaker after Found and Total.
            return (from f in found.Join(FadeLevel, f => f.Key, e => e.Key, (f, e) => new { Relation = f.Key, Found = f.Value, Total = e.Value[0], MinIndex = e.Value[1] })
                    orderby f.MinIndex, f.Found descending, f.Total
                    select new LayoutCandidateListElement { LayoutID = f.Relation.ToString().ToLower(), TotTriCount = (ushort)f.Total, FoundTriCount = (ushort)f.Found })
                    .Cast<ILayoutCandidateListElement>()
                    .OrderByDescending(e => e.FoundTriCount)
                    .ThenBy(e => e.TotTriCount)
                    .ToArray();
        }

        public ILayoutCandidateListElement[] WorkInChunks(string ProfileId, ushort LayoutClass, ulong[] Trigrams, int ChunkSize)
        {
            var Sub_ActTris = Trigrams.Select(t => Convert.ToInt64(t)).ToList();
            var found = new List<string[]>();

            var dbc = GetContext();

            for (int i = 0; i < Sub_ActTris.Count; i += ChunkSize)
            {
                var Sub_ActTri = Sub_ActTris.GetRange(i, Math.Min(ChunkSize, Sub_ActTris.Count - i));

                // Here one row comes back per matching trigram, not per relation, and each carries
                // the relation's total row count and lowest RT_Id as strings, so the same relation
                // can appear many times across chunks.
                var res = (from r in dbc.FB_RelTris
                           where r.AppName == ProfileId
                             && (LayoutClass == 0 ? r.Version == 0 || r.Version == null : r.Version == LayoutClass)
                             && Sub_ActTri.Contains(r.Trigram)
                           let s = dbc.FB_RelTris.Where(d => d.Relation == r.Relation)
                           select new[] { r.Relation.ToString().ToLower(), s.Count().ToString(), s.Min(k => k.RT_Id).ToString() })
                          .ToList();

                found.AddRange(res);
            }

            // Grouping by relation turns the number of matching rows into FoundTriCount;
            // TotTriCount and the lowest RT_Id are equal within a group, so reading them from the
            // first row is enough. The second orderby replaces the first, and the outer sort
            // overrides both.
            return (from result in
                        (from f in found
                         orderby int.Parse(f[1]) descending, int.Parse(f[2])
                         group f by Guid.Parse(f[0]) into g
                         orderby g.Count() descending
                         orderby int.Parse(g.First()[2])
                         select new LayoutCandidateListElement { LayoutID = g.Key.ToString(), TotTriCount = (ushort)int.Parse(g.First()[1]), FoundTriCount = (ushort)g.Count() }
                        ).ToArray()
                    select result)
                    .Cast<ILayoutCandidateListElement>()
                    .OrderByDescending(e => e.FoundTriCount)
                    .ThenBy(e => e.TotTriCount)
                    .ToArray();
        }


        public ILayoutCandidateListElement[] SingleChunk_1(string ProfileId, ushort LayoutClass, ulong[] Trigrams)
        {
            var db = GetContext();

            var Sub_ActTri = Trigrams.Select(t => Convert.ToInt64(t)).ToList();

            var appTris = db.FB_RelTris.Where(r => r.AppName == ProfileId &&
                                          (LayoutClass == 0 ? r.Version == 0 || r.Version == null : r.Version == LayoutClass));

            var res = from r in appTris.Where(r => Sub_ActTri.Contains(r.Trigram))
                      group r by r.Relation into g
                      select new { Relation = g.Key, Found = g.Count(), MinIndex = g.Min(k => k.RT_Id), Total = appTris.Where(n => n.Relation == g.Key).Count() };

            return (from p in res
                    orderby p.Found descending, p.Total, p.MinIndex
                    select new LayoutCandidateListElement { LayoutID = p.Relation.ToString().ToLower(), TotTriCount = (ushort)p.Total, FoundTriCount = (ushort)p.Found })
                    .Take(500)
                    .Cast<ILayoutCandidateListElement>().ToArray();
        }

        public void CheckResult(string ProfileId, ushort LayoutClass, ulong[] Trigrams, int ChunkSize, ILayoutCandidateListElement[] Result2, ILayoutCandidateListElement[] Result3)
        {
        }

        /* DB write access with parameter check */
        /// <summary>
        /// To perform a write access into database with a necessary check if a database entry does not exist yet.
        /// </summary>
        /// <param name="AppName">AppName of the calling app.</param>
        /// <param name="M_Id">Model id based on FB_Models.</param>
        /// <param name="OptID">Optional id for extern identifieable purpose.</param>
        /// <param name="Key1">String key for the case of an identifieable parameter Key.</param>
        /// <param name="Key2">String key for the case of an identifieable parameter Key.</param>
        /// <param name="Key3">String key for the case of an identifieable parameter Key.</param>
        /// <param name="Key4">String key for the case of an identifieable parameter Key.</param>
        /// <param name="Key5">String key for the case of an identifieable parameter Key.</param>
        /// <param name="alreadyExisting">true: Entry has already been existing in the database; false: it needs to be content in the given "par" as a new database entry.</param>
        /// <param name="par">Content_of_DB.FB_Param</param>
        protected void SqlSetParam(string AppName, int M_Id, int OptID, string Key1, string Key2, string Key3, string Key4, string Key5, byte isCharParam, out FB_Param par, out bool alreadyExisting)
        {
            // Each call opens its own context, so a new FB_Param built below is not attached to
            // any context; the caller has to insert it. Only rows with Conf 1 count as existing,
            // and the new row is created with Conf 1 so a later lookup will find it.
            var s = GetContext().FB_Params.Where(p => p.AppName == AppName &&
                                                         p.M_Id == M_Id &&
                                                         p.U_Id == OptID &&
                                                         ((Key1 == null) ? p.Key1.Equals(Key1) : p.Key1 == Key1) &&
                                                         ((Key2 == null) ? p.Key2.Equals(Key2) : p.Key2 == Key2) &&
                                                         ((Key3 == null) ? p.Key3.Equals(Key3) : p.Key3 == Key3) &&
                                                         ((Key4 == null) ? p.Key4.Equals(Key4) : p.Key4 == Key4) &&
                                                         ((Key5 == null) ? p.Key5.Equals(Key5) : p.Key5 == Key5) &&
                                                         p.IsCharParam == isCharParam && p.Conf == 0x01
                    ).ToArray();

            if (s.Length != 0)
            {
                par = s[0];
                alreadyExisting = true;
            }
            else
            {
                alreadyExisting = false;
                par = new FB_Param();
                par.AppName = AppName;
                par.Created = DateTime.Now;
                par.Key1 = Key1;
                par.Key2 = Key2;
                par.Key3 = Key3;
                par.Key4 = Key4;
                par.Key5 = Key5;
                par.M_Id = M_Id;
                par.U_Id = OptID;
                par.IsCharParam = isCharParam;
                par.Conf = 1;
            }
        }

        protected void SqlWriteModel(FB_Param par, FeedbackDBDataContext context)
        {
            // Key5 carries the cache state marker and is cleared before any write, so the marker
            // never reaches the database.
            bool inDB = par.Key5 == CacheParamState.inDB;
            par.Key5 = null;
            // A cached parameter with a known O_Id updates the stored row, or is copied into a new
            // row if that row is gone; everything else is inserted as it stands. Nothing is
            // submitted here, the caller submits the context.
            if (inDB && par.O_Id != 0)
            {
                FB_Param ent = context.FB_Params.Where(m => m.O_Id == par.O_Id).SingleOrDefault();
                if (ent != null)
                {
                    par.TableItemCopyFields(ent, "O_Id");
                }
                else
                {
                    ent = new FB_Param();
                    par.TableItemCopyFields(ent, "O_Id");
                    context.FB_Params.InsertOnSubmit(ent);
                }
                return;
            }

            context.FB_Params.InsertOnSubmit(par);
        }



        public void TransmitCSAlog2Analyse(string FB_Ref, string AppName, string FileTxt)
        {
            // Format App Vis log to FeedBack Datamatrix for Data Transmission
            var clientDataFormat = new FB_TempPool
            {
                AppName = AppName,
                Created = DateTime.Now,
                Ref = FB_Ref,
                Source = 3,
                IsCharPool = 1,
                PoolChar = FileTxt,
            };

            var t = GetContext();
            t.FB_TempPools.InsertOnSubmit(clientDataFormat);
            t.SubmitChanges();
        }
    }
}
