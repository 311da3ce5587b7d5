/*
 * Property-bag classes implementing repository interfaces for layout search results, stored
 * layouts and key/value blobs, plus a DummyRepo that satisfies LocalRepo without doing any work.
 */
using CsaBigData;

using CaptureEngines.IEE.DirectStorage;
using ContSelfAdapt;
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Repository {
    /// <summary>
    /// XmlType renames the type to return_layouts; layout_set starts as an empty list, so a new
    /// instance never serializes a null list.
    /// </summary>
    [XmlType(TypeName = "return_layouts")]
    public class ResponseLayout {
        public List<LayoutWithTrigrams> layout_set { get; set; } = new List<LayoutWithTrigrams>();
    }

    public class LayoutCandidateListElement : ILayoutCandidateListElement {
        public string LayoutID { get; set; }
        /// <summary>
        /// Both counts are ushort, so each holds 0..65535.
        /// </summary>
        public ushort TotTriCount { get; set; }
        public ushort FoundTriCount { get; set; }
    }

    public class LayoutIdListElement : ILayoutIdListElement {
        public string LayoutID { get; set; }
        public ushort LayoutClass { get; set; }
        public ulong[] TrigramSet { get; set; }
    }

    public class ModelBlobElement : IModelBlobElement, IKeyValue {
        public string Key { get; set; }
        public byte[] Value { get; set; }
    }

    public class TempBlobElement : ITempBlobElement, IKeyValue {
        public string Key { get; set; }
        public byte[] Value { get; set; }
    }


    // dummy repo
    public class DummyRepo : Repository.LocalRepo {
        /// <summary>
        /// The base receives a new SqlConnection with no connection string; the overrides below
        /// return no candidates and ignore load and save requests, so these members issue no query.
        /// </summary>
        public DummyRepo() : base(new SqlConnection()) { }
        public override ILayoutCandidateListElement[] SearchLayoutIds(string ProfileId, string request_id, UInt16 LayoutClass, ulong[] Trigrams) {
            return new ILayoutCandidateListElement[] { };
        }
        public override void LoadModelCache(string profileID, string request_id, RepoCacheState State, string Relation) { }
        public override void SaveTemp(string profileID, string sessionID, string request_id, Dictionary<TmpDataType, FB_TempPool> tpDict) { }
    }
}
