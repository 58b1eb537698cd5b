using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Orders.Data;
using Garvora.Orders.Logic;

namespace Garvora.Pos.Money;

/// <summary>
/// Transport glue between the money stores and the signed staff client, plus lenient
/// readers for JSON values.
/// </summary>
public static class MoneyApi
{
    /// <summary>The wire function handed to the money stores: the staff client's
    /// signed POST.</summary>
    public static MoneyPost Of(StaffApi api) => api.PostAsync;

    internal static T? Decode<T>(JsonNode? node) where T : class =>
        node is null ? null : JsonSerializer.Deserialize<T>(node, GarvoraJson.Options);

    internal static JsonNode Encode<T>(T value) =>
        JsonSerializer.SerializeToNode(value, GarvoraJson.Options)!;

    /// <summary>
    /// Blank or whitespace-only text counts as absent; numbers and booleans come back as their JSON
    /// text, so 42 gives "42".
    /// </summary>
    internal static string? Str(this JsonObject o, string key) =>
        Content(o[key]) is { } s && !string.IsNullOrWhiteSpace(s) ? s : null;

    /// <summary>A JSON value's text as the server sent it: strings as they are,
    /// numbers and booleans as their JSON text.</summary>
    internal static string? Content(JsonNode? node) =>
        node is JsonValue v
            ? v.GetValueKind() switch
            {
                JsonValueKind.String => v.GetValue<string>(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False =>
                    v.ToJsonString(),
                _ => null,
            }
            : null;

    /// <summary>
    /// Only real booleans and the exact lowercase strings "true" and "false" are accepted; "True",
    /// "1" or null give null.
    /// </summary>
    internal static bool? Bool(this JsonObject o, string key) =>
        o[key] is JsonValue v
            ? v.GetValueKind() switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => v.GetValue<string>() switch
                {
                    "true" => true,
                    "false" => false,
                    _ => null,
                },
                _ => null,
            }
            : null;

    /// <summary>The value rounded half up (<see cref="KotlinMath.RoundToLong"/>),
    /// null when absent or non-finite.</summary>
    internal static long? Long(this JsonObject o, string key)
    {
        // Non-finite values come from strings such as "NaN" or from numbers too large for a
        // double, such as 1e400; they are rejected before rounding.
        if (Num(o[key]) is not { } n || double.IsNaN(n) || double.IsInfinity(n))
        {
            return null;
        }

        return KotlinMath.RoundToLong(n);
    }

    internal static double? Num(JsonNode? node)
    {
        if (node is not JsonValue v)
        {
            return null;
        }

        string raw;
        switch (v.GetValueKind())
        {
            case JsonValueKind.String:
                // Strings are trimmed, so " 12.5 " reads as 12.5; parsing is invariant, so "12,5"
                // is not a number and gives null.
                raw = v.GetValue<string>().Trim();
                break;
            case JsonValueKind.Number:
                raw = v.ToJsonString();
                break;
            default:
                return null;
        }

        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d
            : null;
    }
}

/// <summary>Round-half-up helpers.</summary>
internal static class KotlinMath
{
    /// <summary>
    /// Halves go toward positive infinity: 2.5 gives 3 and -2.5 gives -2, unlike Math.Round's
    /// default, which gives 2 for 2.5.
    /// </summary>
    public static long RoundToLong(double v) => (long)Math.Floor(v + 0.5);

    /// <summary>Round half up to two decimals (<c>Math.floor(v*100.0+0.5)/100.0</c>).</summary>
    public static double Round2Up(double v) => Math.Floor(v * 100.0 + 0.5) / 100.0;
}
