using System;
using System.Collections.Generic;

namespace Repository {
  public class GuidMap {
    Dictionary<string, string> map;

    public GuidMap() {
      // Keys are compared without case, so upper-case and lower-case forms of one GUID share an
      // entry.
      map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public GuidMap(params string[] guids) {
      map = new Dictionary<string, string>(guids.Length, StringComparer.OrdinalIgnoreCase);
      // Listed originals map to the all-zero GUID text instead of a new GUID; they are stored in
      // the canonical form that the indexer looks up.
      foreach (string guid in guids) map[Canonize(guid, guid)] = Guid.Empty.ToString();
    }

    public GuidMap(params Guid[] guids) {
      map = new Dictionary<string, string>(guids.Length, StringComparer.OrdinalIgnoreCase);
      // Each original gets a fresh GUID right away; a duplicate in the list is overwritten by a
      // later new one.
      foreach (Guid guid in guids) map[guid.ToString()] = GetNewGuid();
    }

    public int Count() { return map.Count; }

    public void Clear() { map.Clear(); }

    public static string GetNewGuid() { return Guid.NewGuid().ToString(); }

    /// <summary>
    /// Returns the standard lower-case hyphenated form, so keys match whatever braces or case came
    /// in; input that cannot be parsed returns defaultStr.
    /// </summary>
    public static string Canonize(object guid, string defaultStr = "") {
      try {
        Guid g = Guid.Parse(GuidToString(guid, defaultStr));  //Здесь могут вылетать исключения ящетаю...
        return g.ToString();
      }
      catch {
        return defaultStr;
      }
    }

    private static string GuidToString(object guid, string defaultStr = "") {
      if (guid is DBNull || guid == null) return defaultStr;
      return guid is Guid ? ((Guid)guid).ToString() : (guid as string ?? defaultStr);
    }

    public static bool IsValidGuid(object guid) {
      string g = GuidToString(guid);
      // Lengths 32 (digits only) to 38 (with braces) pass the check, and anything else is rejected
      // without the cost of an exception.
      if (g.Length < 32 || g.Length > 38) return false; //Simple pre-check
      try {
        Guid g1 = Guid.Parse(g); //Может вылетать исключения...
        return g1 != Guid.Empty;
      }
      catch { return false; }
    }

    public bool ContainsOriginal(object guid) {
      string g = GuidToString(guid);
      if (g.Length < 32 || g.Length > 38) return false; //Simple pre-check
      // The key is canonized as the indexer stores it, so any text form of a stored GUID is found.
      return map.ContainsKey(Canonize(g, g));
    }

    public string this[object guid] {
      get {
        // Values that are not GUIDs, including the empty GUID, pass through unchanged and are not
        // added to the map.
        if (!IsValidGuid(guid)) return guid is DBNull || guid == null ? null : guid.ToString();
        string g = Canonize(guid);
        // The first lookup of an unknown original stores a new GUID, so later lookups return the
        // same one.
        return map.ContainsKey(g) ? map[g] : map[g] = GetNewGuid();
      }
      set {
        // Values assigned to keys that are not valid GUIDs are dropped without an error.
        if (IsValidGuid(guid)) map[Canonize(guid)] = value;
      }
    }

    public IEnumerable<string> DestinationGuids { get { return map.Values; } }
  }
}
