/*
 * Loads a manifest of designable lists from an embedded JSON resource, then checks and resolves
 * per-list presentation overrides against it. SanitizeViews filters a whole stored object keyed by
 * list id and quietly drops bad values. CheckArgs checks one list's arguments strictly and rejects
 * the call on any bad value. Resolve merges stored overrides with the manifest for one platform
 * into the view, fields, sort and density the shell shows. Every lookup goes through the lazily
 * loaded Lists, so the resource is parsed on first use and that result is reused.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Design.Model;

/// A designable LIST surface (a POS PAGE with a data list).
public sealed record PosScreenList(
    string Id,
    string Window,
    IReadOnlyList<string> Views,
    IReadOnlyDictionary<string, string> Default,
    IReadOnlyList<PosListField> Fields,
    IReadOnlyList<string> Sorts,
    string DefaultSort,
    string? RowZone);

/// The resolved view + chosen fields, in declared display order.
public sealed record PosResolvedListView(
    string View,
    IReadOnlyList<string> Fields,
    string Sort,
    string Density)
{
    /// <summary>
    /// Uses the same lowercase keys that SanitizeViews, CheckArgs and Resolve read, so the output
    /// can be fed back as stored overrides.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["view"] = View,
        ["fields"] = PosDesignJson.Array(Fields),
        ["sort"] = Sort,
        ["density"] = Density,
    };
}

/// E35 — single manifest of designable LISTS + storage
/// resolution (LITE fallback). The shell consumes only the
/// resolved presentation.
public static partial class PosScreenLists
{
    /// <summary>
    /// Load runs at most once. A missing or malformed resource caches an empty list, and List then
    /// returns null for every id.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<PosScreenList>> ListsLazy = new(Load);
    /// <summary>
    /// Density matches these values exactly, so case matters.
    /// </summary>
    public static readonly string[] Densities = ["compact", "normal", "comfortable"];
    /// <summary>
    /// Only SanitizeViews applies this cap. CheckArgs and Resolve do not truncate.
    /// </summary>
    private const int MaxFields = 40;

    /// <summary>
    /// Accepts a letter followed by up to 47 letters, digits, underscores or hyphens, so 1 to 48
    /// characters.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_-]{0,47}$")]
    private static partial Regex TokenRe();

    public static IReadOnlyList<PosScreenList> Lists => ListsLazy.Value;

    /// <summary>
    /// Ids compare ordinally. If an id is declared twice, only the first entry is ever returned.
    /// </summary>
    public static PosScreenList? List(string id) =>
        Lists.FirstOrDefault(l => l.Id == id);

    private static IReadOnlyList<PosScreenList> Load()
    {
        try
        {
            using var stream = typeof(PosScreenLists).Assembly
                .GetManifestResourceStream("Garvora.Pos.screen-lists.json");
            // A missing resource, a non-object root or a missing "lists" array each yield an empty
            // manifest, not an error.
            if (stream == null || JsonNode.Parse(stream) is not JsonObject doc
                || doc["lists"] is not JsonArray lists)
                return Array.Empty<PosScreenList>();
            var result = new List<PosScreenList>();
            foreach (var node in lists)
            {
                // Entries that are not objects or have no string id are skipped without notice.
                if (node is not JsonObject l) continue;
                var id = PosDesignJson.Str(l["id"]);
                if (id == null) continue;
                // Field entries without a string id are dropped. A field with no "today" array
                // gets a null Today, which DefaultFields treats as available on every platform.
                var fields = (l["fields"] as JsonArray)?
                    .OfType<JsonObject>()
                    .Where(f => PosDesignJson.Str(f["id"]) != null)
                    .Select(f => new PosListField(
                        PosDesignJson.Str(f["id"])!,
                        (f["today"] as JsonArray) is { } t ? PosDesignJson.Strings(t) : null,
                        PosDesignJson.IsTrue(f["required"]),
                        PosDesignJson.IsTrue(f["pii"])))
                    .ToList() ?? new List<PosListField>();
                // Maps platform to default view. Non-string values are dropped.
                IReadOnlyDictionary<string, string> dflt =
                    l["default"] is JsonObject df
                        ? df.Where(kv => PosDesignJson.Str(kv.Value) != null)
                            .ToDictionary(kv => kv.Key, kv => PosDesignJson.Str(kv.Value)!,
                                          StringComparer.Ordinal)
                        : new Dictionary<string, string>();
                // Window and defaultSort fall back to empty strings, while rowZone stays null when
                // absent.
                result.Add(new PosScreenList(
                    id,
                    PosDesignJson.Str(l["window"]) ?? "",
                    PosDesignJson.Strings(l["views"]),
                    dflt,
                    fields,
                    PosDesignJson.Strings(l["sorts"]),
                    PosDesignJson.Str(l["defaultSort"]) ?? "",
                    PosDesignJson.Str(l["rowZone"])));
            }
            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<PosScreenList>();
        }
    }

    private static string? Density(JsonNode? raw)
    {
        var v = PosDesignJson.Str(raw);
        return v != null && Array.IndexOf(Densities, v) >= 0 ? v : null;
    }

    /// ANY → sanitised per-list overrides (server-side
    /// normalisation; untrusted).
    public static JsonObject SanitizeViews(JsonNode? raw)
    {
        var o = new JsonObject();
        if (raw is not JsonObject rawLists) return o;
        foreach (var (listId, val) in rawLists)
        {
            // Keys that name no known list are skipped.
            var list = List(listId);
            if (list == null || val is not JsonObject v) continue;
            var entry = new JsonObject();
            var view = PosDesignJson.Str(v["view"]);
            if (view != null && list.Views.Contains(view)) entry["view"] = view;
            if (v["fields"] is JsonArray fs)
            {
                var allowed = list.Fields.Select(f => f.Id)
                                   .ToHashSet(StringComparer.Ordinal);
                // Keeps first-occurrence order and skips duplicates and unknown ids. For example,
                // ["b","a","b","x"] with allowed a and b gives ["b","a"].
                var seen = new List<string>();
                foreach (var item in fs)
                {
                    var f = PosDesignJson.Str(item);
                    if (f == null || !allowed.Contains(f) || seen.Contains(f)) continue;
                    seen.Add(f);
                }
                if (seen.Count > MaxFields) seen = seen.Take(MaxFields).ToList();
                // An empty result is left out, so Resolve falls back to the platform defaults.
                if (seen.Count > 0) entry["fields"] = PosDesignJson.Array(seen);
            }
            var sort = PosDesignJson.Str(v["sort"]);
            if (sort != null && list.Sorts.Contains(sort)) entry["sort"] = sort;
            var den = Density(v["density"]);
            if (den != null) entry["density"] = den;
            // A list whose keys all failed is left out entirely.
            if (entry.Count > 0) o[listId] = entry;
        }
        return o;
    }

    /// All fields available today, in declared order (E19).
    public static List<string> DefaultFields(PosScreenList list, string platform) =>
        list.Fields.Where(f => f.Today == null || f.Today.Contains(platform))
                   .Select(f => f.Id)
                   .ToList();

    /// Resolved view + chosen fields for a (list, storage,
    /// platform). LITE fallback: unparseable → platform
    /// default. A non-null supportedViews restricts
    /// APPROVED-non-default views (interactive gating); the
    /// default view is always allowed.
    public static PosResolvedListView? Resolve(
        string listId, JsonObject? stored, string platform,
        IReadOnlyCollection<string>? supportedViews = null)
    {
        var list = List(listId);
        if (list == null) return null;
        // Fallback chain: the platform's default entry, then the first declared view, then "list".
        var dflt = list.Default.GetValueOrDefault(platform) ?? list.Views.FirstOrDefault()
                   ?? "list";
        var storedView = PosDesignJson.Str(stored?["view"]);
        // A stored view counts only if it is declared and is either the default or listed in
        // supportedViews. With Views [list, grid], default list, stored grid and supportedViews
        // null, the result is list.
        bool Usable(string? v) =>
            v != null && list.Views.Contains(v)
            && (v == dflt || supportedViews is { } sv && sv.Contains(v));
        var view = Usable(storedView) ? storedView! : dflt;
        var storedFields = PosDesignJson.Strings(stored?["fields"]);
        // Stored fields are filtered to declared ids in stored order, without the platform check
        // or de-duplication. If every stored id is unknown, the result starts empty rather than
        // using the defaults.
        var fields = storedFields.Count > 0
            ? storedFields.Where(f => list.Fields.Any(x => x.Id == f)).ToList()
            : DefaultFields(list, platform);
        // Missing required fields are appended at the end in declared order, so they can never be
        // hidden.
        foreach (var f in list.Fields)
            if (f.Required && !fields.Contains(f.Id)) fields.Add(f.Id);
        var storedSort = PosDesignJson.Str(stored?["sort"]);
        var sort = storedSort != null && list.Sorts.Contains(storedSort)
            ? storedSort : list.DefaultSort;
        // Uses the stored density string as found, or "normal" when it is absent or not a string.
        var den = PosDesignJson.Str(stored?["density"]) ?? "normal";
        return new PosResolvedListView(view, fields, sort, den);
    }

    /// customize_list args → sanitised overrides (BY ID).
    /// ok=false on unparseable/unknown id; empty overrides =
    /// RESET.
    public static JsonObject? CheckArgs(string listId, JsonObject args, out bool ok)
    {
        // Every early return leaves ok false and returns null.
        ok = false;
        var list = List(listId);
        if (list == null) return null;
        var overrides = new JsonObject();
        // An absent or null key leaves that setting out, while a present but invalid value rejects
        // the whole call.
        if (!PosDesignJson.IsNull(args["view"]))
        {
            var v = PosDesignJson.Str(args["view"]);
            if (v == null || !list.Views.Contains(v)) return null;
            overrides["view"] = v;
        }
        if (!PosDesignJson.IsNull(args["fields"]))
        {
            if (args["fields"] is not JsonArray fs) return null;
            var ids = list.Fields.Select(f => f.Id)
                           .ToHashSet(StringComparer.Ordinal);
            var seen = new List<string>();
            foreach (var item in fs)
            {
                var f = PosDesignJson.Str(item);
                // Unlike SanitizeViews, one bad or unknown id rejects everything. Duplicates are
                // collapsed.
                if (f == null || !TokenRe().IsMatch(f) || !ids.Contains(f)) return null;
                if (!seen.Contains(f)) seen.Add(f);
            }
            if (seen.Count > 0)
                overrides["fields"] = PosDesignJson.Array(seen);
        }
        if (!PosDesignJson.IsNull(args["sort"]))
        {
            var s = PosDesignJson.Str(args["sort"]);
            if (s == null || !list.Sorts.Contains(s)) return null;
            overrides["sort"] = s;
        }
        if (!PosDesignJson.IsNull(args["density"]))
        {
            var d = Density(args["density"]);
            if (d == null) return null;
            // "normal" is not stored because Resolve already defaults to it.
            if (d != "normal") overrides["density"] = d;
        }
        ok = true;
        // ok true with a null result means the arguments were valid but carried no overrides,
        // which is a reset.
        return overrides.Count > 0 ? overrides : null;
    }
}
