using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Camera.Data;

/// <summary>
/// Tiny JSON helpers for the fixed, flat command shapes.
///
/// Built on <see cref="System.Text.Json.Nodes"/>: no reflection. Unknown
/// fields are parsed and ignored.
/// </summary>
internal static class Json
{
    public static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    public static JsonObject? ParseObject(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A non-object root such as an array or a number also yields null; only malformed JSON
        // throws, and that is caught here.
        try { return JsonNode.Parse(raw) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>A primitive field, or null when absent / not a JSON value.</summary>
    public static JsonValue? Prim(this JsonObject o, string key) => o[key] as JsonValue;

    /// <summary>The primitive's raw text CONTENT (strings unquoted).</summary>
    public static string? Content(this JsonValue? v) => v?.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
        System.Text.Json.JsonValueKind.Number => v.ToJsonString(),
        System.Text.Json.JsonValueKind.True => "true",
        System.Text.Json.JsonValueKind.False => "false",
        _ => null,
    };

    /// <summary>
    /// Null, absent and JSON null all return false because the null-conditional comparison yields
    /// null.
    /// </summary>
    public static bool IsString(this JsonValue? v) => v?.GetValueKind() == System.Text.Json.JsonValueKind.String;

    /// <summary>String field, or null unless it's really a JSON string.</summary>
    public static string? Str(this JsonObject o, string key) => o.Prim(key).IsString()
        ? o.Prim(key).Content()
        : null;

    /// <summary>Numeric field tolerant of both numbers and numeric strings.</summary>
    public static int? IntOf(this JsonObject o, string key)
    {
        var v = o.Prim(key);
        if (v is null) return null;
        // Number tokens are parsed from their raw text, so decimals or exponents such as 1e3 give
        // null rather than being truncated.
        if (v.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            return v.ToJsonString() is var num && int.TryParse(num, System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : (int?)null;
        // String values are trimmed before parsing, so " 42 " gives 42, while boolean text fails
        // and gives null.
        return int.TryParse(v.Content()?.Trim(), System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : null;
    }

    /// <summary>
    /// No trimming here, unlike IntOf, so a padded numeric string such as " 5" gives null.
    /// </summary>
    public static long? LongOf(this JsonObject o, string key) =>
        long.TryParse(o.Prim(key).Content(), System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Only the JSON literals true and false, or the strings "true" and "false", are accepted, and
    /// any case variant gives null.
    /// </summary>
    public static bool? BoolOf(this JsonObject o, string key) =>
        o.Prim(key).Content() switch { "true" => true, "false" => false, _ => null };
}
