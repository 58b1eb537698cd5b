using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Core.SupportDiag;

/// <summary>One ring entry. N counts consecutive duplicates - same (lvl, cat,
/// msg, data).</summary>
public sealed record DiagEntry(long T, string Lvl, string Cat, string Msg,
                               IReadOnlyDictionary<string, object?>? Data, int N = 1)
{
    public JsonObject ToJson()
    {
        var row = new JsonObject { ["t"] = T, ["lvl"] = Lvl, ["cat"] = Cat, ["msg"] = Msg };
        if (Data is not null)
        {
            var d = new JsonObject();
            foreach (var (k, v) in Data) d[k] = DiagBundles.Value(v);
            row["data"] = d;
        }
        // A single occurrence leaves out "n"; readers should treat a missing count as 1.
        if (N >= 2) row["n"] = N;
        return row;
    }

    /// <summary>Size estimate (Msg+Cat+Lvl plus each data key and value text,
    /// a null value counting 4, ×2 +96) - the byte-ring accounting unit.</summary>
    internal int ApproxBytes()
    {
        // Example: Msg "disk full" (9), Cat "sys" (3) and Lvl "warn" (4) make 16. A data entry
        // "id" with a null value adds 2+4, giving 22, then 22×2+96 = 140.
        var n = Msg.Length + Cat.Length + Lvl.Length;
        if (Data is not null) foreach (var (k, v) in Data) n += k.Length + (v?.ToString()?.Length ?? 4);
        return n * 2 + 96;
    }

    internal bool SameAs(string lvl, string cat, string msg, IReadOnlyDictionary<string, object?>? data)
    {
        if (Lvl != lvl || Cat != cat || Msg != msg) return false;
        // Two null data maps match, but a null map never matches a non-null one, even an empty
        // one.
        if (Data is null || data is null) return Data is null && data is null;
        if (Data.Count != data.Count) return false;
        // Values compare with object.Equals, so a boxed int 1 and a boxed long 1 do not match and
        // break the duplicate run.
        foreach (var (k, v) in Data) if (!data.TryGetValue(k, out var w) || !Equals(v, w)) return false;
        return true;
    }
}

/// <summary>One pane's snapshot: the journal entries, the log tail lines, the
/// metric buckets, and the pane's evicted count.</summary>
public sealed record DiagSnapshot(
    IReadOnlyList<DiagEntry> Journal,
    IReadOnlyList<string> LogTail,
    IReadOnlyList<IReadOnlyDictionary<string, double>> Metrics,
    int Evicted)
{
    /// <summary>
    /// One shared instance; its empty arrays are shared too.
    /// </summary>
    public static DiagSnapshot Empty { get; } = new(Array.Empty<DiagEntry>(), Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, double>>(), 0);
}
