/*
 * Holds a parsed rank catalog that maps each vertical and window to an ordered list of command
 * ids. Parse reads a JSON object leniently: it drops non-string entries and malformed nodes,
 * defaults the fallback to "default" and the numbers to 0, and returns Empty for a root that is
 * not an object. Index turns one (vertical, window) list into an id-to-position map. It builds
 * that map on first request and caches it under a lock, so callers on any thread get the same
 * dictionary.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

public sealed record PosRankSection<T>(string Section, IReadOnlyList<T> Items);

/// <summary>Command rank catalog (vertical → window → ordered ids).</summary>
public sealed class PosCommandRankDoc
{
    public static PosCommandRankDoc Empty { get; } = new(0, 0, [], "default",
        new Dictionary<string, string>(), new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<string>>>());

    /// <summary>
    /// Cache keyed by (vertical, window). Entries are added and never removed, and unknown pairs
    /// are cached too, as empty maps.
    /// </summary>
    private readonly Dictionary<(string, string), IReadOnlyDictionary<string, int>> _index = [];
    private readonly Lock _gate = new();

    public PosCommandRankDoc(int version, int catalogRev, IReadOnlyList<string> windows, string fallback,
        IReadOnlyDictionary<string, string> verticalAlias,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<string>>> ranks)
    {
        Version = version;
        CatalogRev = catalogRev;
        Windows = windows;
        Fallback = fallback;
        VerticalAlias = verticalAlias;
        Ranks = ranks;
    }

    public int Version { get; }
    public int CatalogRev { get; }
    public IReadOnlyList<string> Windows { get; }
    public string Fallback { get; }
    public IReadOnlyDictionary<string, string> VerticalAlias { get; }
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<string>>> Ranks { get; }

    public static PosCommandRankDoc Parse(JsonNode node)
    {
        // An array or scalar root gives Empty instead of throwing.
        if (node is not JsonObject root)
        {
            return Empty;
        }
        // Non-string elements are dropped, and a missing or non-array "windows" gives an empty
        // list.
        var windows = (root["windows"] as JsonArray)?.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .OfType<string>().ToList() ?? [];
        var alias = new Dictionary<string, string>(StringComparer.Ordinal);
        if (root["verticalAlias"] is JsonObject aliases)
        {
            foreach (var (key, value) in aliases)
            {
                if (Str(value) is { } s)
                {
                    alias[key] = s;
                }
            }
        }
        var ranks = new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<string>>>(StringComparer.Ordinal);
        if (root["ranks"] is JsonObject byVertical)
        {
            foreach (var (vertical, byWindow) in byVertical)
            {
                // A vertical whose value is not an object is left out of Ranks, so vertical
                // resolution cannot pick it.
                if (byWindow is not JsonObject windowsNode)
                {
                    continue;
                }
                var perWindow = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
                foreach (var (window, list) in windowsNode)
                {
                    if (list is JsonArray arr)
                    {
                        perWindow[window] = arr.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                            .OfType<string>().ToList();
                    }
                }
                // A vertical given as an object with no array windows still gets an entry with an
                // empty map, so it counts as present in Ranks.
                ranks[vertical] = perWindow;
            }
        }
        return new PosCommandRankDoc(Int(root["version"]), Int(root["catalogRev"]), windows,
            Str(root["fallback"]) ?? "default", alias, ranks);
    }

    internal IReadOnlyDictionary<string, int> Index(string vertical, string window)
    {
        lock (_gate)
        {
            if (_index.TryGetValue((vertical, window), out var idx))
            {
                return idx;
            }
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            // An unknown vertical or window leaves the map empty, so callers treat every id as
            // unranked.
            if (Ranks.TryGetValue(vertical, out var rw) && rw.TryGetValue(window, out var list))
            {
                for (var i = 0; i < list.Count; i++)
                {
                    // TryAdd keeps the first position of a repeated id: ["a","b","a"] gives a=0,
                    // b=1.
                    map.TryAdd(list[i], i);
                }
            }
            _index[(vertical, window)] = map;
            return map;
        }
    }

    internal static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// Any JSON number is read as a double and truncated, so 3.9 becomes 3; strings, missing values
    /// and other nodes give 0.
    /// </summary>
    internal static int Int(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? (int)d : 0;
}
