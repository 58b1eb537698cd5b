using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.UiPersonalization;

/// <summary>Plain JSON trees for the preference, problem and input-form readers: an object is a
/// <c>Dictionary&lt;string, object?&gt;</c>, an array a <c>List&lt;object?&gt;</c>, a number a
/// <c>double</c>, plus <c>string</c>, <c>bool</c> and null. The typed getters answer null (or false)
/// for a missing key or a value of another type, never throw.</summary>
public static class PrefJson
{
    /// <summary>Malformed text throws <see cref="JsonException"/>; the literal <c>null</c> gives null.</summary>
    public static object? Parse(string json) => From(JsonNode.Parse(json));

    public static object? From(JsonNode? node) => node switch
    {
        null => null,
        JsonObject o => o.ToDictionary(kv => kv.Key, kv => From(kv.Value)),
        JsonArray a => a.Select(From).ToList(),
        _ => node.GetValueKind() switch
        {
            JsonValueKind.String => node.GetValue<string>(),
            JsonValueKind.Number => node.GetValue<double>(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        },
    };

    public static string Write(object? value) => JsonSerializer.Serialize(value);

    /// <summary>Structural equality of two plain trees; key order of objects does not matter.</summary>
    public static bool Same(object? a, object? b) => (a, b) switch
    {
        (Dictionary<string, object?> x, Dictionary<string, object?> y) =>
            x.Count == y.Count && x.All(kv => y.TryGetValue(kv.Key, out var v) && Same(kv.Value, v)),
        (List<object?> x, List<object?> y) => x.Count == y.Count && x.Zip(y).All(p => Same(p.First, p.Second)),
        _ => Equals(a, b),
    };

    public static string? Str(Dictionary<string, object?> o, string key) => o.GetValueOrDefault(key) as string;

    public static double? Num(Dictionary<string, object?> o, string key) => o.GetValueOrDefault(key) as double?;

    public static bool Flag(Dictionary<string, object?> o, string key) => o.GetValueOrDefault(key) is true;

    public static Dictionary<string, object?>? Map(Dictionary<string, object?> o, string key) =>
        o.GetValueOrDefault(key) as Dictionary<string, object?>;

    public static List<object?>? List(Dictionary<string, object?> o, string key) => o.GetValueOrDefault(key) as List<object?>;

    /// <summary>The string entries of an array; null when the key holds no array.</summary>
    public static IReadOnlyList<string>? Strings(Dictionary<string, object?> o, string key) =>
        List(o, key)?.OfType<string>().ToList();
}
