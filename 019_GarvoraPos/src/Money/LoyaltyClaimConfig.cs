using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>
/// The loyalty-claim tile config, read from the loyalty plugin config: its "enabled" flag and
/// the nested "claim" object's "days" and "qr". Absent → Disabled.
/// </summary>
public sealed record LoyaltyClaimConfig(bool Enabled = false, int Days = 1, bool Qr = false) {
    public static readonly LoyaltyClaimConfig Disabled = new();

    /// <summary>
    /// Loyalty object → (enabled, claim.days, claim.qr); anything that is not an object →
    /// Disabled.
    /// </summary>
    public static LoyaltyClaimConfig Of(JsonNode? raw) {
        // A null or non-object value, such as an array or string, gives the shared Disabled
        // instance with Days 1.
        if (raw is not JsonObject loyalty) return Disabled;
        JsonObject? claim = loyalty["claim"] as JsonObject;
        return new LoyaltyClaimConfig(
            LoyaltyClaim.IsTrue(loyalty["enabled"]),
            LoyaltyClaim.DaysOf(claim?["days"]),
            LoyaltyClaim.IsTrue(claim?["qr"]));
    }
}
