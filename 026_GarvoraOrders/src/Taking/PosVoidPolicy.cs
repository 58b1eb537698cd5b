using System.Text.Json.Nodes;

namespace Garvora.Orders.Taking;

/// <summary>
/// Per-store void policy from <c>garvora.v3__app-settings.json</c>
/// <c>boSnapshot.app_settings.metadata.data.posVoidPolicy</c> (admin-editable; absent ⇒ all flags false
/// ⇒ the plain confirm modal). Merchant-editable JSON → tolerant reads of unknown types/missing nodes.
/// </summary>
public sealed record PosVoidPolicy(bool RequireReason = false, bool RequirePin = false, bool WasteChoice = false)
{
    /// <summary>True ⇒ the void flow must open the policy/reason modal instead of a plain confirm.</summary>
    public bool Asks => RequireReason || WasteChoice;

    /// <summary>Tolerant read of the raw policy node (<c>boSnapshot.app_settings.metadata.data.posVoidPolicy</c>); every flag defaults false.</summary>
    public static PosVoidPolicy Of(JsonNode? raw)
    {
        // A null or non-object node yields the all-false policy.
        if (raw is not JsonObject o) return new();
        // A flag is on only for a JSON boolean true; strings, numbers and null leave it off.
        bool On(string k) { return o[k] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var x) && x; }
        return new PosVoidPolicy(On("requireReason"), On("requirePin"), On("wasteChoice"));
    }
}
