/*
 * Typed readers for one key of a JsonObject. Each returns null when the key is missing, holds JSON
 * null or has a different kind, so callers such as ScanIndexFile.Parse skip a bad field instead of
 * throwing.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Scan;

internal static class JsonRead
{
    public static string? Str(JsonObject o, string k)
        => o[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    public static bool? Bool(JsonObject o, string k)
        => o[k] is JsonValue v && v.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? v.GetValue<bool>() : null;

    /// <summary>
    /// A number that does not fit an int, such as 3.5 or 3000000000, fails TryGetValue and gives
    /// null rather than a cut-down value.
    /// </summary>
    public static int? Int(JsonObject o, string k)
        => o[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number && v.TryGetValue<int>(out var n)
            ? n : null;

    // Число или строка с числом (invariant culture); прочее — null.
    public static double? Double(JsonObject o, string k)
    {
        if (o[k] is not JsonValue v) return null;
        switch (v.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.String:
                // Float style with invariant culture accepts "2.5" or "1e3" but not "2,5".
                return double.TryParse(v.GetValue<string>(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
            case System.Text.Json.JsonValueKind.Number:
                return v.GetValue<double>();
            default:
                return null;
        }
    }

    public static IReadOnlyList<string>? StrList(JsonObject o, string k)
    {
        if (o[k] is not JsonArray arr) return null;
        // Non-string elements are dropped, so ["a", 1, null] gives ["a"]; a missing key gives
        // null, and an empty array gives an empty list.
        var list = new List<string>(arr.Count);
        foreach (var item in arr)
            if (item is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                list.Add(v.GetValue<string>());
        return list;
    }
}
