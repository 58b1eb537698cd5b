/*
 * Reads loosely typed fields from JSON objects, turning a missing key or the wrong value kind into
 * null, false or zero instead of throwing. TryLong accepts integer numbers, whole-valued doubles
 * and invariant integer strings. ParseObject and BridgeError work on raw text and yield null for
 * malformed JSON or a root that is not an object.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Card;

internal static class CardJson
{
    public static string? Str(JsonObject o, string k) =>
        o[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// Only a JSON true or the exact string "true" counts; "True" or the number 1 read as false.
    /// </summary>
    public static bool Bool(JsonObject o, string k) =>
        o[k] is JsonValue v && (v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.String => v.GetValue<string>() == "true",
            _ => false
        });

    public static long Long(JsonObject o, string k) => TryLong(o, k, out var n) ? n : 0;

    public static bool TryLong(JsonObject o, string k, out long value)
    {
        value = 0;
        if (o[k] is not JsonValue v) return false;
        if (v.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            return v.TryGetValue(out value) || TryWhole(v, out value);
        return v.GetValueKind() == System.Text.Json.JsonValueKind.String
               && long.TryParse(v.GetValue<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    public static bool IsTrue(JsonObject? o, string k) => o is not null && Bool(o, k);

    public static JsonObject? ParseObject(string raw)
    {
        try { return JsonNode.Parse(raw) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public static string? BridgeError(string raw) =>
        ParseObject(raw) is { } o && Str(o, "error") is { } e && !string.IsNullOrWhiteSpace(e) ? e : null;

    private static bool TryWhole(JsonValue v, out long value)
    {
        value = 0;
        // NaN fails the Floor comparison, but infinity equals its own floor, hence the separate
        // check.
        if (!v.TryGetValue(out double d) || d != Math.Floor(d) || double.IsInfinity(d)) return false;
        value = (long)d;
        return true;
    }
}
