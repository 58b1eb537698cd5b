/*
 * Converts a card pre-authorisation hold to and from a JSON object. ToJson always writes the six
 * core fields and adds each optional field only when it has text. FromJson returns null for a
 * non-object or when the holdId lookup yields null, and substitutes empty strings for missing core
 * text fields.
 */
using System.Text.Json.Nodes;
namespace Garvora.Pos.Hotel;

/// <summary>A card pre-authorisation hold mirrored from the counter folio. Optional fields
/// (Ref, DeviceId, Last4, CardBrand, By) are only written to JSON when set.</summary>
public sealed record PosFolioHold(
    string HoldId, string Provider, long AmountMinor, string Currency,
    string Status, string At,
    string? Ref = null, string? DeviceId = null, string? Last4 = null, string? CardBrand = null, string? By = null)
{
    public const string Active = "active";
    public const string Captured = "captured";
    public const string Voided = "voided";
    public const string Expired = "expired";

    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["holdId"] = HoldId, ["provider"] = Provider, ["amountMinor"] = AmountMinor,
            ["currency"] = Currency, ["status"] = Status, ["at"] = At,
        };
        // Empty strings are treated like null, so such keys are left out of the object.
        void S(string k, string? v) { if (!string.IsNullOrEmpty(v)) o[k] = v; }
        S("ref", Ref); S("deviceId", DeviceId); S("last4", Last4); S("cardBrand", CardBrand); S("by", By);
        return o;
    }

    public static PosFolioHold? FromJson(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var holdId = FolioJson.Str(o, "holdId"); if (holdId is null) return null;
        // The amount is read as a number and rounded to a whole minor unit; Math.Round rounds
        // halves to even, so 1250.5 becomes 1250 and 1251.5 becomes 1252.
        return new PosFolioHold(holdId, FolioJson.Str(o, "provider") ?? "",
            (long)Math.Round(FolioJson.Num(o, "amountMinor")), FolioJson.Str(o, "currency") ?? "",
            FolioJson.Str(o, "status") ?? "", FolioJson.Str(o, "at") ?? "",
            FolioJson.Str(o, "ref"), FolioJson.Str(o, "deviceId"), FolioJson.Str(o, "last4"),
            FolioJson.Str(o, "cardBrand"), FolioJson.Str(o, "by"));
    }
}
