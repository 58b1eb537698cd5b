/*
 * Loads screen zones, elements and theme colors from two embedded JSON resources and exposes them
 * as read-only lists and id lookups. Each collection is built on first access from a lazily parsed
 * document, so a resource is read at most once. A missing or unparsable resource yields empty
 * collections rather than an exception. Entries lacking required string fields are dropped, and id
 * lookups keep the first entry for a repeated id.
 */
namespace Garvora.Pos.Catalog;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Built only by ThemeOf, and only when all six colors are present and parse.
/// </summary>
public sealed record PosThemeColors(uint Panel, uint Surface, uint StripBg, uint Text, uint Muted, uint Border);
public static class PosScreenCatalog
{
    private static readonly Lazy<JsonObject?> ElementsDoc = new(() => Resource("Garvora.Pos.screen-elements.json"));
    private static readonly Lazy<JsonObject?> StylesDoc = new(() => Resource("Garvora.Pos.screen-styles.json"));

    public static IReadOnlyList<PosScreenZone> Zones
        => ZonesLazy.Value;

    public static IReadOnlyList<PosScreenElement> Elements
        => ElementsLazy.Value;

    public static IReadOnlyDictionary<string, PosThemeColors> Themes
        => ThemesLazy.Value;

    /// <summary>Eén element per <paramref name="id"/>, of <c>null</c> als onbekend.</summary>
    public static PosScreenElement? Element(string id)
        => ById.Value.GetValueOrDefault(id);

    /// <summary>Één zone per <paramref name="id"/>, of <c>null</c> als onbekend.</summary>
    public static PosScreenZone? Zone(string id)
        => ZoneById.Value.GetValueOrDefault(id);

    /// <summary>
    /// Mag <paramref name="el"/> in <paramref name="zone"/>?
    /// Cell-soort-zone (<see cref="PosScreenZone.Accepts"/> gezet): ieder element van die
    /// kind, behalve expliciete <see cref="PosScreenZone.Except"/>-uitsluitingen.
    /// Anders: lid-zone → staat <paramref name="zone"/> in
    /// <see cref="PosScreenElement.Zones"/>; onbekende zone kan nooit.
    /// </summary>
    public static bool AllowsZone(PosScreenElement el, string zone)
    {
        // Explicit membership is checked before any zone lookup. An element that lists a zone is
        // therefore allowed even if that zone is unknown or its Except names the element.
        if (el.Zones.Contains(zone))
        {
            return true;
        }

        // Otherwise the zone's Accepts must equal the element's kind and the id must not be in
        // Except; a null Except excludes nothing. Example: a zone accepting "cell" with Except
        // ["x"] allows a "cell" element "y" and refuses "x".
        var z = Zone(zone);
        return z is { Accepts: { } accepts }
            && accepts == el.Kind
            && z.Except?.Contains(el.Id) != true;
    }

    private static JsonObject? Resource(string name)
    {
        try
        {
            // An unknown resource name gives a null stream and so a null document, as does a root
            // that is not a JSON object; only JsonException is caught.
            using var stream = typeof(PosScreenCatalog).Assembly.GetManifestResourceStream(name);
            return stream is null ? null : JsonNode.Parse(stream) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only JSON strings count; numbers, booleans and JSON null all give null.
    /// </summary>
    private static string? Str(JsonObject o, string key)
        => o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>()
            : null;

    private static PosScreenZone? ZoneOf(JsonNode? n)
    {
        // A zone without a string id is dropped by the OfType filter in ZonesLazy.
        if (n is not JsonObject o || Str(o, "id") is not { } id)
        {
            return null;
        }

        // "order" matters only as the exact string "full"; a missing kind becomes empty, and
        // non-string entries in "except" are skipped.
        return new PosScreenZone(
            id,
            Str(o, "kind") ?? "",
            Str(o, "order") == "full",
            Str(o, "accepts"),
            o["except"] is JsonArray ex
                ? ex.Select(x => x is JsonValue v && v.GetValueKind() == JsonValueKind.String
                        ? v.GetValue<string>() : null)
                    .OfType<string>()
                    .ToList()
                : null);
    }

    private static PosScreenElement? ElementOf(JsonNode? n)
    {
        // Both id and defaultZone must be strings, otherwise the element is dropped.
        if (n is not JsonObject o
            || Str(o, "id") is not { } id
            || Str(o, "defaultZone") is not { } defaultZone)
        {
            return null;
        }

        return new PosScreenElement(
            id,
            Str(o, "kind") ?? "",
            (o["zones"] is JsonArray a
                    ? a.Select(z => z is JsonValue v && v.GetValueKind() == JsonValueKind.String
                            ? v.GetValue<string>() : null)
                       .OfType<string>()
                       .ToList()
                    : null)
                ?? [],
            defaultZone,
            Str(o, "flag"),
            Str(o, "flagOn"),
            o["required"] is JsonValue rv && rv.GetValueKind() == JsonValueKind.True,
            Str(o, "requires"),
            o["optional"] is JsonValue ov && ov.GetValueKind() == JsonValueKind.True);
    }

    private static PosThemeColors? ThemeOf(JsonObject o)
    {
        // A missing or non-string key gives null without calling ParseHex.
        uint? C(string k) { var s = Str(o, k); return s is null ? null : PosScreenTheme.ParseHex(s); }

        // All six colors must resolve, otherwise the whole theme is dropped.
        return C("panel") is { } panel && C("surface") is { } surface
            && C("stripBg") is { } strip && C("text") is { } text
            && C("muted") is { } muted && C("border") is { } border
            ? new PosThemeColors(panel, surface, strip, text, muted, border)
            : null;
    }

    private static readonly Lazy<IReadOnlyList<PosScreenZone>> ZonesLazy = new(() =>
        (ElementsDoc.Value?["zones"] as JsonArray)
        ?.Select(ZoneOf).OfType<PosScreenZone>().ToList() ?? []);

    private static readonly Lazy<IReadOnlyList<PosScreenElement>> ElementsLazy = new(() =>
        (ElementsDoc.Value?["elements"] as JsonArray)
        ?.Select(ElementOf).OfType<PosScreenElement>().ToList() ?? []);

    /// <summary>
    /// Non-object theme values and incomplete themes are skipped; names are matched ordinally.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, PosThemeColors>> ThemesLazy = new(() =>
        (StylesDoc.Value?["themes"] as JsonObject)
        ?.Where(kv => kv.Value is JsonObject)
         .Select(kv => (kv.Key, ThemeOf((JsonObject)kv.Value!)))
         .Where(x => x.Item2 is not null)
         .ToDictionary(x => x.Key, x => x.Item2!, StringComparer.Ordinal)
        ?? new Dictionary<string, PosThemeColors>());

    /// <summary>
    /// Grouping first keeps the earliest element per id in document order and stops ToDictionary
    /// from throwing on duplicate ids.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, PosScreenElement>> ById =
        new(() => Elements
            .GroupBy(e => e.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal));

    private static readonly Lazy<IReadOnlyDictionary<string, PosScreenZone>> ZoneById =
        new(() => Zones
            .GroupBy(z => z.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal));
}
