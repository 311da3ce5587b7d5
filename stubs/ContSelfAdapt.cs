// Stand-in for the capture engine library (ContSelfAdapt) that uses this repository, and for its
// Feedback database on SQL Server: the row classes, a FeedbackDBDataContext whose tables live in
// memory per connection string, the model cache and the enums and interfaces the repository names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

namespace ContSelfAdapt
{
    public class FB_Param
    {
        public int O_Id { get; set; }
        public string AppName { get; set; }
        public int M_Id { get; set; }
        public int U_Id { get; set; }
        public string Key1 { get; set; }
        public string Key2 { get; set; }
        public string Key3 { get; set; }
        public string Key4 { get; set; }
        public string Key5 { get; set; }
        public byte IsCharParam { get; set; }
        public byte Conf { get; set; }
        public DateTime Created { get; set; }
    }

    public class FB_TempPool
    {
        public string AppName { get; set; }
        public DateTime Created { get; set; }
        public string Ref { get; set; }
        public byte Source { get; set; }
        public byte IsCharPool { get; set; }
        public string PoolChar { get; set; }
    }

    public class FB_RelTri
    {
        public int RT_Id { get; set; }
        public string AppName { get; set; }
        public ushort? Version { get; set; }
        public long Trigram { get; set; }
        public Guid Relation { get; set; }
    }

    public static class Project
    {
        private static readonly Dictionary<string, Dictionary<Type, List<object>>> databases =
            new Dictionary<string, Dictionary<Type, List<object>>>();

        public static void FB_DBsExist(DbConnection connection, DbTransaction transaction)
        {
            Tables(connection);
        }

        internal static Dictionary<Type, List<object>> Tables(DbConnection connection)
        {
            lock (databases)
            {
                Dictionary<Type, List<object>> tables;
                if (!databases.TryGetValue(connection.ConnectionString, out tables))
                {
                    databases[connection.ConnectionString] = tables = new Dictionary<Type, List<object>>
                    {
                        { typeof(FB_RelTri), new List<object>() },
                        { typeof(FB_Param), new List<object>() },
                        { typeof(FB_TempPool), new List<object>() },
                    };
                }
                return tables;
            }
        }
    }

    /// <summary>
    /// A unit of work on one Feedback database: rows read through its tables are copies of the stored
    /// ones, and SubmitChanges writes their changes back and stores the inserted rows.
    /// </summary>
    public class FeedbackDBDataContext
    {
        private readonly Dictionary<Type, List<object>> tables;
        private readonly Dictionary<object, object> copies = new Dictionary<object, object>();
        private readonly List<object> pending = new List<object>();

        public FeedbackDBDataContext(DbConnection connection)
        {
            tables = Project.Tables(connection);
        }

        public DbTransaction Transaction { get; set; }

        public FeedbackTable<FB_RelTri> FB_RelTris { get { return new FeedbackTable<FB_RelTri>(this); } }
        public FeedbackTable<FB_Param> FB_Params { get { return new FeedbackTable<FB_Param>(this); } }
        public FeedbackTable<FB_TempPool> FB_TempPools { get { return new FeedbackTable<FB_TempPool>(this); } }

        internal IEnumerable<T> Rows<T>()
        {
            var stored = tables[typeof(T)];
            object[] snapshot;
            lock (stored)
                snapshot = stored.ToArray();
            foreach (var row in snapshot)
            {
                object copy;
                if (!copies.TryGetValue(row, out copy))
                {
                    copies[row] = copy = Activator.CreateInstance(typeof(T));
                    row.TableItemCopyFields(copy);
                }
                yield return (T)copy;
            }
        }

        internal void InsertOnSubmit(object row)
        {
            pending.Add(row);
        }

        public void SubmitChanges()
        {
            foreach (var pair in copies)
                pair.Value.TableItemCopyFields(pair.Key);
            foreach (var row in pending)
            {
                var stored = tables[row.GetType()];
                lock (stored)
                {
                    if (row is FB_Param)
                        ((FB_Param)row).O_Id = stored.Count + 1;
                    else if (row is FB_RelTri)
                        ((FB_RelTri)row).RT_Id = stored.Count + 1;
                    var saved = Activator.CreateInstance(row.GetType());
                    row.TableItemCopyFields(saved);
                    stored.Add(saved);
                    copies[saved] = row;
                }
            }
            pending.Clear();
        }
    }

    public class FeedbackTable<T> : IQueryable<T>
    {
        private readonly FeedbackDBDataContext context;
        private readonly IQueryable<T> rows;

        internal FeedbackTable(FeedbackDBDataContext context)
        {
            this.context = context;
            rows = context.Rows<T>().AsQueryable();
        }

        public void InsertOnSubmit(T row) { context.InsertOnSubmit(row); }

        public Type ElementType { get { return typeof(T); } }
        public Expression Expression { get { return rows.Expression; } }
        public IQueryProvider Provider { get { return rows.Provider; } }
        public IEnumerator<T> GetEnumerator() { return rows.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class TableItemExtensions
    {
        /// <summary>Copies every readable and writable property except the named ones.</summary>
        public static void TableItemCopyFields(this object source, object target, params string[] notCopied)
        {
            foreach (var property in source.GetType().GetProperties())
            {
                if (property.CanRead && property.CanWrite && !notCopied.Contains(property.Name))
                    property.SetValue(target, property.GetValue(source));
            }
        }
    }

    public static class RepoCache
    {
        public static List<FB_Param> FbParamList = new List<FB_Param>();
    }

    public static class CacheParamState
    {
        /// <summary>Key5 marker of a cached parameter that was loaded from the database.</summary>
        public const string inDB = "inDB";
    }

    public enum RepoCacheState
    {
        IdentifyRequest_LayoutDone,
    }

    public enum TmpDataType
    {
        DT_RCEngineInputTPType,
    }

    public enum RepositoryTypes
    {
        HttpRemote,
        HttpLocal,
        DirectSql,
    }

    public interface IProjectContainer
    {
    }

    public interface IProjectProcessStatus
    {
    }
}
