using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

// JSON helpers internal to the copy layer: normalised parsing and converting a node to display content — not a contract.
internal static class CopyJson
{
    // `null` for anything that is not an object (an array, a scalar).
    public static JsonObject? Object(string text) => JsonText.ParseObject(text);

    // The displayable form of a scalar. Text passes through; numbers keep their JSON text form; booleans become `true`/`false`; absent and object/array — there is nothing to show — yield `null`.
    // A JSON `number` goes through `Write` rather than the `Double` projection because that projection drops precision beyond a double's range by design (`long.MaxValue` reads back 9.223372036854776E+18).
    public static string? Content(JsonNode? node)
        => node is JsonValue value ? value.GetValueKind() switch
        {
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.Number => JsonText.Write(value),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        } : null;

    // The numeric value of a JSON number, or of a string that parses as a number under the invariant culture; anything else yields `null`.
    public static double? Number(JsonNode? node)
        => node is JsonValue value ? value.GetValueKind() switch
        {
            JsonValueKind.String when double.TryParse(value.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => number,
            JsonValueKind.Number => value.TryGetValue<double>(out var number) ? number : double.Parse(JsonText.Write(value), CultureInfo.InvariantCulture),
            _ => null,
        } : null;

    public static int? Int(JsonNode? node)
        => node is JsonValue { } value && value.GetValueKind() == JsonValueKind.Number && value.TryGetValue<int>(out var number) ? number : null;
}
