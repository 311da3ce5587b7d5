/*
 * Declares the repository contract and the storage contract behind a ProdRepo, along with the
 * element shapes they exchange. A caller uses IRepo for layout search, the model cache, temp pools
 * and log transmission. IRepoStorage carries profile blobs, layouts, model and temp blobs,
 * snapshots and imports. Its search has the same signature as IRepo's. Search results, stored
 * layouts and key/byte blobs travel as the small element interfaces declared here.
 */
using System.Collections.Generic;
using ContSelfAdapt;

namespace Repository
{
    /// <summary>
    /// What RepoFactory.CreateRepo gives: the calls both ProdRepo and LocalRepo serve.
    /// </summary>
    public interface IRepo
    {
        /// <summary>
        /// Each candidate reports how many of the given trigrams were found in a layout, out of
        /// that layout's total.
        /// </summary>
        ILayoutCandidateListElement[] SearchLayoutIds(string profileIdInput, string requestId, ushort layoutClass, ulong[] trigrams);
        void LoadModelCache(string profileId, string requestId, RepoCacheState cacheState, string relation);
        void SaveModelCache(string profileId, string requestId, RepoCacheState cacheState, string relation);
        void SaveTemp(string profileId, string sessionId, string requestId, Dictionary<TmpDataType, FB_TempPool> tpDict);
        void TransmitCSAlog2Analyse(string FB_Ref, string profileId, string fileTxt);
    }

    /// <summary>
    /// The storage behind a ProdRepo: a repository server (http) or the direct storage library.
    /// </summary>
    public interface IRepoStorage
    {
        void DeleteTemp(string sessionId, string requestId);
        string[] GetAllProfileIds(string requestId);
        byte[] GetProfileBlob(string profileId, string requestId);
        void SetProfileBlob(string profileId, string requestId, byte[] profileBlob);
        void UpdateProfileBlob(string profileId, string requestId, byte[] profileBlob);
        void DeleteProfileBlob(string profileId, string requestId);
        ILayoutCandidateListElement[] SearchLayoutIds(string profileId, string requestId, ushort layoutClass, ulong[] trigrams);
        string GetLayoutsAsXml(string profileId, string requestId, string[] layoutIds);
        ILayoutIdListElement[] GetLayouts(string profileId, string requestId, string[] layoutIds);
        /// <summary>
        /// Unlike the other members, this takes the layout id before the profile id, and the
        /// example passes its arguments in that order.
        /// </summary>
        void SetLayoutID(string layoutId, string profileId, string requestId, ushort layoutClass, ulong[] trigrams);
        IModelBlobElement[] GetModelBlobs(string profileId, string requestId, string[] blobSelectors);
        void SetModelBlobs(string profileId, string requestId, IModelBlobElement[] modelBlobElements);
        /// <summary>
        /// Model blobs are keyed per profile, while temp blobs are keyed per profile and session.
        /// </summary>
        ITempBlobElement[] GetTempBlobs(string profileId, string sessionId, string requestId, string[] blobSelectors);
        void SetTempBlobs(string profileId, string sessionId, string requestId, ITempBlobElement[] tempBlobElements);
        string GetSnapShotInfo(string profileId, string requestId);
        /// <summary>
        /// Takes the ids of the models to include. GetAllModelIds gives the ids of one profile.
        /// </summary>
        string GetSnapShotData(string profileId, string requestId, string[] modelIds);
        string ImportLayoutsXml(string requestId, string layoutsXml);
        string ImportSnapshotXml(string requestId, string snapshotXml);
        string[] GetAllModelIds(string profileId, string requestId);
    }

    public interface ILayoutCandidateListElement
    {
        string LayoutID { get; set; }
        /// <summary>
        /// Both counts are ushort, so each is limited to 0–65535.
        /// </summary>
        ushort TotTriCount { get; set; }
        ushort FoundTriCount { get; set; }
    }

    public interface ILayoutIdListElement
    {
        string LayoutID { get; set; }
        ushort LayoutClass { get; set; }
        /// <summary>
        /// The layout's trigrams, held as the same ulong values that a search takes.
        /// </summary>
        ulong[] TrigramSet { get; set; }
    }

    public interface IModelBlobElement
    {
        /// <summary>
        /// A key and its bytes. ITempBlobElement below has the same shape.
        /// </summary>
        string Key { get; set; }
        byte[] Value { get; set; }
    }

    public interface ITempBlobElement
    {
        string Key { get; set; }
        byte[] Value { get; set; }
    }
}
