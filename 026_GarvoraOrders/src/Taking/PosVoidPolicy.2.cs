/*
 * Reads void-policy flags from a JSON node into a record, treating anything absent or malformed as
 * off.
 */
using System.Text.Json.Nodes;

namespace Garvora.Orders.Taking;

public sealed record PosVoidPolicy(bool RequireReason = false, bool RequirePin = false, bool WasteChoice = false)
{
    /// <summary>
    /// RequirePin is left out: only a reason or waste choice counts as asking the user something.
    /// </summary>
    public bool Asks => RequireReason || WasteChoice;

    // Undefined/null = every flag false.
    public static PosVoidPolicy Of(JsonNode? raw)
    {
        var o = raw as JsonObject;
        // A key counts only when it holds a JSON boolean true; missing keys, nulls and non-boolean
        // values read as false.
        bool On(string k) => o?[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        return o is null ? new(false, false, false) : new(On("requireReason"), On("requirePin"), On("wasteChoice"));
    }
}
