using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

// The screen catalog: zones, elements and theme palettes read from two embedded
// resources — `screen-elements.json` (a `{"zones": […], "elements": […]}` object) and
// `screen-styles.json` (a `{"themes": {…}, …}` object). An absent / malformed entry
// drops to null.
/// <summary>A named theme colour palette, as ARGB ints.</summary>
public sealed record PosThemeColors(uint Panel, uint Surface, uint StripBg, uint Text,
                                    uint Muted, uint Border);

public static class PosScreenCatalog
{
    /// <summary>The screen zones.</summary>
    public static IReadOnlyList<PosScreenZone> Zones => ZonesLazy.Value;

    /// <summary>The screen elements. The flag is a string here — interpreted by the widget.</summary>
    public static IReadOnlyList<PosScreenElement> Elements => ElementsLazy.Value;

    /// <summary>The named theme palettes.</summary>
    public static IReadOnlyDictionary<string, PosThemeColors> Themes => ThemesLazy.Value;

    /// <summary>The element of the given id, or null.</summary>
    public static PosScreenElement Element(string id) => ById.Value.GetValueOrDefault(id);

    /// <summary>The zone of the given id, or null.</summary>
    public static PosScreenZone Zone(string id) => ZoneById.Value.GetValueOrDefault(id);

    // The raw registry documents — a root-level JSON object; a malformed document or any
    // other root reads as absent.
    static JsonObject? Resource(string name)
    {
        try
        {
            using Stream? s = typeof(PosScreenCatalog).Assembly.GetManifestResourceStream(name);
            // A root that parses but is not a JSON object, such as an array, reads as absent, the
            // same as a missing resource.
            return s is null ? null : JsonNode.Parse(s) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            // Only malformed JSON is swallowed. Any other exception from reading the stream
            // propagates to the first caller of the lazy value.
            return null;
        }
    }

    /// <summary>
    /// A present key whose value is not a JSON string reads as null, the same as an absent key.
    /// This covers numbers, booleans and null.
    /// </summary>
    static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : null;

    /// <summary>
    /// Each document is parsed at most once. Zones and elements both read from this one parsed
    /// instance.
    /// </summary>
    static readonly System.Lazy<JsonObject?> ElementsDoc = new(() =>
        Resource("Garvora.Pos.screen-elements.json"));

    static readonly System.Lazy<JsonObject?> StylesDoc = new(() =>
        Resource("Garvora.Pos.screen-styles.json"));

    /// <summary>
    /// A zone without a string id is dropped. The flag is true only for the exact string "full";
    /// any other value, or none, gives false.
    /// </summary>
    static PosScreenZone? ZoneOf(JsonNode n) => n is JsonObject o && Str(o, "id") is { } id
        ? new PosScreenZone(id, Str(o, "kind") ?? "", Str(o, "order") == "full")
        : null;

    static readonly System.Lazy<IReadOnlyList<PosScreenZone>> ZonesLazy = new(() =>
        (ElementsDoc.Value?["zones"] as JsonArray)?.Select(ZoneOf).OfType<PosScreenZone>()
            .ToList() ?? new List<PosScreenZone>());

    static PosScreenElement? ElementOf(JsonNode n)
    {
        if (n is not JsonObject o) return null;
        var id = Str(o, "id");
        var zone = Str(o, "defaultZone");
        // An element missing either its id or its default zone is dropped whole. Non-string
        // entries in its zone list are skipped rather than failing it.
        if (id is null || zone is null) return null;
        var zones = (o["zones"] as JsonArray)?.Select(z => z is JsonValue v
                && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? v.GetValue<string>() : null).OfType<string>().ToList() ?? new List<string>();
        // The required and optional flags are set only by the JSON literal true. The string "true"
        // leaves them false.
        return new PosScreenElement(id, Str(o, "kind") ?? "", zones, zone,
                                    Str(o, "flag"), Str(o, "flagOn"),
                                    o["required"] is JsonValue r
                                        && r.GetValueKind() == System.Text.Json.JsonValueKind.True,
                                    Str(o, "requires"),
                                    o["optional"] is JsonValue p
                                        && p.GetValueKind() == System.Text.Json.JsonValueKind.True);
    }

    static readonly System.Lazy<IReadOnlyList<PosScreenElement>> ElementsLazy = new(() =>
        (ElementsDoc.Value?["elements"] as JsonArray)?.Select(ElementOf).OfType<PosScreenElement>()
            .ToList() ?? new List<PosScreenElement>());

    // One colour string, parsed by the theme's hex parser, or null.
    static uint? Hex(JsonObject o, string key)
    {
        var s = Str(o, key);
        return s is null ? null : PosScreenTheme.ParseHex(s);
    }

    static PosThemeColors? ThemeOf(JsonObject o)
    {
        uint? Col(string k) => Hex(o, k);
        // A theme missing any of the six colours, or with one the hex parser rejects, is dropped
        // whole rather than partly filled.
        return Col("panel") is { } panel && Col("surface") is { } surface && Col("stripBg") is { } strip
               && Col("text") is { } text && Col("muted") is { } muted && Col("border") is { } border
            ? new PosThemeColors(panel, surface, strip, text, muted, border) : null;
    }

    /// <summary>
    /// Theme names are matched case-sensitively. Entries whose value is not an object are skipped.
    /// </summary>
    static readonly System.Lazy<IReadOnlyDictionary<string, PosThemeColors>> ThemesLazy = new(() =>
        StylesDoc.Value?["themes"] is not JsonObject t
            ? new Dictionary<string, PosThemeColors>()
            : t.Where(kv => kv.Value is JsonObject)
               .Select(kv => (kv.Key, PosScreenCatalog.ThemeOf((JsonObject)kv.Value!)))
               .Where(x => x.Item2 is not null)
               .ToDictionary(x => x.Key, x => x.Item2!, System.StringComparer.Ordinal));

    /// <summary>
    /// With duplicate ids, the first element in document order wins. Later ones stay in Elements
    /// but are never returned by Element(id).
    /// </summary>
    static readonly System.Lazy<IReadOnlyDictionary<string, PosScreenElement>> ById =
        new(() => Elements.GroupBy(e => e.Id, System.StringComparer.Ordinal)
                          .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal));

    /// <summary>
    /// With duplicate ids, the first zone in document order wins.
    /// </summary>
    static readonly System.Lazy<IReadOnlyDictionary<string, PosScreenZone>> ZoneById =
        new(() => Zones.GroupBy(z => z.Id, System.StringComparer.Ordinal)
                       .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal));
}
