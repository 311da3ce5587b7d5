// The library's example: stores a profile and two layouts with their trigrams, searches them, saves
// and loads the model cache of one layout and, in http and direct mode, exports the profile to a
// zip file and imports it into a second profile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ContSelfAdapt;
using IES.Base;

namespace Repository.Example
{
    public static class Program
    {
        private const string Req = "example";

        public static int Main(string[] args)
        {
            // The http mode needs exactly one more argument, the server URL, and every other mode
            // needs none. For example, "http" alone gives true != false and prints the usage, and
            // so does "direct" with an extra argument (false != true).
            if (args.Length == 0 || (args[0] == "http") != (args.Length == 2))
            {
                Console.WriteLine("usage: Example.exe http <repository server url> | direct | mssql");
                return 1;
            }
            // In direct mode the identifier is the fixed name repConnMssqlDirect; otherwise it is
            // the mode itself. Http routes to the given URL, and the other modes route to a SQL
            // Server connection string.
            var conn = new basic_conn_data
            {
                identifier = args[0] == "direct" ? "repConnMssqlDirect" : args[0],
                route = args[0] == "http" ? args[1] : "Data Source=example;Initial Catalog=Repository",
                compress = true,
                encrypt = true,
                data_seed = "example seed",
            };
            IRepo repo = RepoFactory.CreateRepo(conn);
            // The profile, layout and export calls exist only on ProdRepo. The cast gives null for
            // any other repository, so those steps take the else branch or are skipped.
            var prod = repo as ProdRepo;

            // The layout ids are GUID strings because the mssql branch parses them into
            // FB_RelTri.Relation. LocalRepo also uses a GUID Key1 to tell a layout's cached
            // parameters from the global ones.
            string profile = "invoices", first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();
            var layouts = new Dictionary<string, ulong[]> { { first, new ulong[] { 101, 102, 103, 104 } }, { second, new ulong[] { 101, 102, 205 } } };
            // The else branch casts repo to LocalRepo, which throws InvalidCastException for any
            // other IRepo.
            if (prod != null)
            {
                prod.SetProfileBlob(profile, Req, Encoding.UTF8.GetBytes("profile settings"));
                foreach (var layout in layouts)
                    prod.SetLayoutID(layout.Key, profile, Req, 1, layout.Value);
            }
            else
            {
                // The host's part in mssql mode: the layouts' trigrams in FB_RelTris.
                var context = new FeedbackDBDataContext(((LocalRepo)repo).Fb_DB_Conn);
                // Each trigram becomes one FB_RelTri row. Its Version is 1, the layout class the
                // search below uses.
                foreach (var layout in layouts)
                    foreach (var trigram in layout.Value)
                        context.FB_RelTris.InsertOnSubmit(new FB_RelTri { AppName = profile, Version = 1, Trigram = (long)trigram, Relation = Guid.Parse(layout.Key) });
                context.SubmitChanges();
            }
            foreach (var layout in layouts)
                Console.WriteLine("stored layout {0} of profile '{1}' with trigrams {2}", layout.Key, profile, string.Join(" ", layout.Value));

            // 999 is in neither layout. All of 101–103 are in the first layout's four trigrams,
            // and 101 and 102 are in the second layout's three, so the overlaps are 3 of 4 and 2
            // of 3.
            var search = new ulong[] { 101, 102, 103, 999 };
            Console.WriteLine("search for trigrams {0}:", string.Join(" ", search));
            foreach (var candidate in repo.SearchLayoutIds(profile, Req, 1, search))
                Console.WriteLine("  layout {0}: {1} of its {2} trigrams found", candidate.LayoutID, candidate.FoundTriCount, candidate.TotTriCount);

            // The first parameter's Key1 is the first layout's GUID, so it belongs to that layout.
            // The second parameter's Key1 is not a GUID, so it counts as global. LocalRepo keeps
            // both for this relation.
            RepoCache.FbParamList = new List<FB_Param>
            {
                new FB_Param { AppName = profile, Key1 = first, Key2 = "invoice_number", Created = DateTime.Now },
                new FB_Param { AppName = profile, Key1 = "currency", Key2 = "EUR", Created = DateTime.Now },
            };
            repo.SaveModelCache(profile, Req, RepoCacheState.IdentifyRequest_LayoutDone, first);
            // Emptying the cache first means the printout below shows only what LoadModelCache
            // read back.
            RepoCache.FbParamList = new List<FB_Param>();
            repo.LoadModelCache(profile, Req, RepoCacheState.IdentifyRequest_LayoutDone, first);
            Console.WriteLine("model cache of layout {0} loaded back: {1}", first, string.Join(", ", RepoCache.FbParamList.Select(p => p.Key1 + "/" + p.Key2)));

            if (prod != null)
            {
                string file = Path.Combine(Path.GetTempPath(), "repository-example.zip"), copy = profile + "-copy";
                // The export must close the file before the import reads it. The import goes into
                // a second profile id, so the printouts that follow read the imported copy.
                prod.ExportData(profile, Req, file);
                prod.ImportData(copy, Req, file);
                Console.WriteLine("exported '{0}' to {1} and imported it into '{2}'", profile, file, copy);
                Console.WriteLine("  profile: {0}", Encoding.UTF8.GetString(prod.GetProfileBlob(copy, Req)));
                Console.WriteLine("  layouts: {0}", string.Join(" ", prod.GetAllLayoutIds(copy, Req)));
                Console.WriteLine("  models: {0}", string.Join(" ", prod.GetAllModelIds(copy, Req)));
            }
            return 0;
        }
    }
}
