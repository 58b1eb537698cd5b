using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.Layaway;

/// <summary>
/// The receipt's <c>layaway</c> field, riding inside the order payload.
/// </summary>
public sealed record PosLayaway(
    string Status, string Until, string CreatedAt, string CustomerName,
    string? CustomerPhone = null, string? CreatedBy = null, string? Note = null, string? Hold = null,
    string? CompletedAt = null, string? CancelledAt = null, string? CancelReason = null, long? RefundedMinor = null)
{
    public bool Active => Status == "active";

    /// <summary>The layaway as JSON — <c>hold</c> is the register's reservation status.</summary>
    public JsonObject Json()
    {
        var o = new JsonObject { ["v"] = 1, ["status"] = Status, ["until"] = Until, ["createdAt"] = CreatedAt };
        if (!string.IsNullOrEmpty(CreatedBy)) o["createdBy"] = CreatedBy;
        var c = new JsonObject { ["name"] = CustomerName };
        // A blank or whitespace-only phone is dropped; the name is always written.
        if (!string.IsNullOrWhiteSpace(CustomerPhone)) c["phone"] = CustomerPhone;
        o["customer"] = c;
        if (!string.IsNullOrWhiteSpace(Note)) o["note"] = Note;
        // A null or unrecognised hold value is left out of the JSON rather than written.
        if (LayawayHold.Known(Hold!)) o["hold"] = Hold;
        // Unlike the fields above, an empty timestamp is still written; only null is skipped.
        if (CompletedAt != null) o["completedAt"] = CompletedAt;
        if (CancelledAt != null) o["cancelledAt"] = CancelledAt;
        if (!string.IsNullOrEmpty(CancelReason)) o["cancelReason"] = CancelReason;
        // A zero refund is still written; only a missing amount is omitted.
        if (RefundedMinor is { } r) o["refundedMinor"] = r;
        return o;
    }
}

/// <summary>
/// An item reserved for a layaway — the item, its optional variant and the quantity.
/// </summary>
public sealed record LayawayHoldItem(string ItemId, string? VariantId, double Quantity)
{
    public JsonObject Json()
    {
        var o = new JsonObject { ["itemId"] = ItemId };
        // An empty variant id is treated the same as no variant.
        if (!string.IsNullOrEmpty(VariantId)) o["variantId"] = VariantId;
        o["quantity"] = Quantity;
        return o;
    }
}

/// <summary>A layaway's totals in minor units.</summary>
public sealed record LayawayMoney(long TotalMinor, long PaidMinor, long RemainingMinor);

/// <summary>A held-layaway screen row — the order and its deadline.</summary>
public sealed record LayawayListRow(Garvora.Core.Models.OrderSummary Order, string? Until);
