using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

/// <summary>
/// A vertical's resolved defaults — its service mode, screen preset, tenant/start
/// appearance, order types, default variant and live variants.
/// </summary>
public sealed record PosVerticalSpec(
    string ServiceMode,
    string ScreenPreset,
    IReadOnlyDictionary<string, JsonValue> Appearance,
    IReadOnlyDictionary<string, JsonValue> StartAppearance,
    IReadOnlyList<string> OrderTypes,
    string? DefaultVariant,
    IReadOnlyList<string> Variants);

/// <summary>
/// The shipped vertical catalog: which business types, revs, default values and live
/// variants a build knows, read from the embedded vertical-defaults JSON.
/// </summary>
public static class PosVerticalDefaults
{
    /// <summary>The raw JSON document — vertical entries stay raw for the per-kiosk rev.</summary>
    private static readonly Lazy<JsonObject?> Doc = new(() => Resource("Garvora.Pos.vertical-defaults.json"));

    public const int LegacyRev = 1;
    /// <summary>
    /// A missing, non-integer or below-1 currentRev falls back to LegacyRev, so a currentRev of 0
    /// still reports rev 1.
    /// </summary>
    public static int CurrentRev => Doc.Value?["currentRev"] is JsonValue n && n.TryGetValue(out int r) && r >= 1 ? r : LegacyRev;
    /// <summary>
    /// True only when the resource parsed and carries a "verticals" object. BusinessTypes and Spec
    /// read the same object.
    /// </summary>
    public static bool Loaded => Doc.Value?["verticals"] is JsonObject;
    public static IReadOnlyList<string> BusinessTypes =>
        Doc.Value?["verticals"] is JsonObject v ? v.Select(kv => kv.Key).ToList() : [];

    /// <summary>A kiosk's <c>verticalRev</c> as read off the raw value.
    /// Only a number in 2..<see cref="CurrentRev"/> counts; anything else is the legacy rev 1.</summary>
    public static int RevOf(JsonNode? raw) =>
        raw is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue(out int n) && n > LegacyRev && n <= CurrentRev ? n : LegacyRev;

    /// <summary>The business-type registry key for a free wire value ('F&amp;b ' → 'f&amp;b');
    /// null for a missing or blank one.</summary>
    public static string? Normalize(string? businessType) =>
        string.IsNullOrWhiteSpace(businessType) ? null : businessType.Trim().ToLowerInvariant();

    /// <summary>The defaults for a business type + evaluated rev, null for a vertical
    /// unknown to the catalog or an unknown rev. The variant must be a live one of the row;
    /// otherwise the row itself is used.</summary>
    public static PosVerticalSpec? Spec(string? businessType, int rev, string? variant = null)
    {
        var t = Normalize(businessType);
        if (t is null || (Doc.Value?["verticals"]?[t] is not JsonObject byRev)) return null;
        // Rows are keyed "rev" plus the number, so rev 2 reads "rev2". A type without that rev
        // yields null rather than an older row.
        if (byRev[$"rev{rev}"] is not JsonObject row) return null;

        // The variant must be a live one of this row; otherwise fall back.
        var live = row["variants"] as JsonObject;
        // A variant's fields are read from the variant object alone and are not merged with the
        // row. A field the variant omits therefore comes out null or empty.
        var variantRow = variant != null && live?[variant] is JsonObject v ? v : row;
        var (mode, preset) = (Str(variantRow, "serviceMode"), Str(variantRow, "screenPreset"));
        var appearance = Values(variantRow["appearance"]);
        var startAppearance = Values(variantRow["startAppearance"]);
        // Non-string entries are dropped, and a missing orderTypes array gives an empty list.
        var orderTypes = (variantRow["orderTypes"] as JsonArray)?.Select(n => n is JsonValue jv && jv.GetValueKind() == JsonValueKind.String ? jv.GetValue<string>() : null)
            .OfType<string>().ToList() ?? [];
        // The default variant and the live variant names always come from the row, whichever
        // variant was chosen.
        return new PosVerticalSpec(mode, preset, appearance, startAppearance, orderTypes, Str(row, "defaultVariant"), live?.Select(kv => kv.Key).ToList() ?? []);
    }

    /// <summary>
    /// The service mode a wire vertical drives: "table" is
    /// <see cref="PosServiceMode.Table"/>, "counter" and "bar" are
    /// <see cref="PosServiceMode.Counter"/>; anything else maps to null.
    /// </summary>
    public static PosServiceMode? ServiceModeOf(string? wire) => wire?.Trim() switch
    {
        "table" => PosServiceMode.Table,
        "counter" or "bar" => PosServiceMode.Counter,
        _ => null,
    };

    /// <summary>
    /// The vertical's declared start and tenant appearance defaults overlaid by the file's
    /// values; with <paramref name="inherited"/> the file does not override the tenant defaults.
    /// Without a spec the file is returned as it is.
    /// </summary>
    public static JsonObject? MergeAppearance(JsonObject? file, PosVerticalSpec? spec, bool inherited)
    {
        if (spec is null) return file;
        var merged = new JsonObject();
        // Start appearance goes in first so tenant appearance wins on a shared key. Clones keep
        // merged from sharing nodes with the spec or the file, since a JsonNode can have only one
        // parent.
        foreach (var (k, v) in spec.StartAppearance) merged[k] = v.DeepClone();
        foreach (var (k, v) in spec.Appearance) merged[k] = v.DeepClone();
        if (file != null) foreach (var (k, v) in file)
        {
            // When inherited, only keys the tenant appearance declares are protected. A file key
            // that only start appearance declares still overrides. A null file value is kept as an
            // explicit null.
            if (!inherited || !spec.Appearance.ContainsKey(k)) merged[k] = v?.DeepClone();
        }
        return merged;
    }

    /// <summary>
    /// An empty string counts as absent, the same as a missing or non-string value.
    /// </summary>
    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String && v.GetValue<string>() is { Length: > 0 } s ? s : null;

    private static IReadOnlyDictionary<string, JsonValue> Values(JsonNode? raw)
    {
        var map = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
        if (raw is JsonObject o) foreach (var (k, n) in o)
            if (n is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False or JsonValueKind.Number or JsonValueKind.String) map[k] = v;
        return map;
    }

    internal static JsonObject? Resource(string name)
    {
        try
        {
            using var s = typeof(PosVerticalDefaults).Assembly.GetManifestResourceStream(name);
            // A missing resource or a non-object root gives null, and so does malformed JSON
            // through the catch.
            return s == null ? null : JsonNode.Parse(s) as JsonObject;
        }
        catch (JsonException) { return null; }
    }
}
