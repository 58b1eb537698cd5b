using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Money;

/// <summary>
/// The corporate-account rules for the device: the pure rules, so every one of them
/// is a test rather than a live corporate member in the middle of a sale.
///
/// <list type="bullet">
/// <item>The idempotency key, the redeem patch, the cap and coverage arithmetic and the
///   apply gate.</item>
/// </list>
/// </summary>
public static class CorporateAccounts
{
    /// <summary>
    /// One <c>redeemRef</c> per order across re-settlement, attempts and devices:
    /// the device writes nothing but this string.
    /// </summary>
    public static string RedeemRef(string orderId) => "pos_" + orderId;

    /// <summary>
    /// The cap, identical on the server. Minor units stay integral; the
    /// cap is halala-exact: <c>max(0, min(total, budget))</c>.
    /// </summary>
    public static long CapMinor(long amountDueMinor, long spendableMinor)
        => Math.Max(0L, Math.Min(amountDueMinor, spendableMinor));

    /// <summary>
    /// The order's REMAINING after the redeem, never below zero.
    /// </summary>
    public static long RemainingMinor(long amountDueMinor, long redeemedMinor)
        => Math.Max(0L, amountDueMinor - redeemedMinor);

    /// <summary>
    /// The coverage test: a redeem one minor unit under the amount due still
    /// covers FULL, tolerating a device that rounded down.
    /// </summary>
    public static bool CoversFull(long amountDueMinor, long redeemedMinor)
        => amountDueMinor > 0 && redeemedMinor > 0 && redeemedMinor + 1 >= amountDueMinor;

    /// <summary>
    /// The suggested apply amount: the spendable figure capped to the amount due.
    /// </summary>
    public static long SuggestedMinor(long amountDueMinor, CorporatePreview preview)
        => CapMinor(amountDueMinor, preview.SpendableMinor);

    /// <summary>
    /// The redeem patch. accountId is the account's <c>id</c>. Omitted fields are never
    /// sent as null.
    /// </summary>
    public static JsonObject OrderPatch(OrderCorporate c)
    {
        var patch = new JsonObject();
        if (c.AccountId is not null) patch["accountId"] = c.AccountId;
        // clientName is also dropped when blank or whitespace, unlike the other optional fields,
        // which are dropped only when null.
        if (!string.IsNullOrWhiteSpace(c.ClientName)) patch["clientName"] = c.ClientName;
        if (c.EmployeeName is not null) patch["employeeName"] = c.EmployeeName;
        // redeemedMinor is always written, even when it is 0, so the patch always carries the
        // amount.
        patch["redeemedMinor"] = c.ActiveMinor;
        if (c.RedeemRef is not null) patch["redeemRef"] = c.RedeemRef;
        if (c.Postpaid) patch["billing"] = "postpaid";
        return patch;
    }

    /// <summary>
    /// The rule: a partial payment and corporate cannot BOTH be present.
    /// Corporate OUTRANKS a gift-card partial (it is the paying method); stale gift-card
    /// partials are replaced, not stacked.
    /// </summary>
    public static bool CanApply(OrderFile order)
    {
        if (order is null) return false;
        // A null Corporate or a null or zero ActiveMinor counts as not yet applied; any positive
        // amount refuses a second apply.
        if ((order.Corporate?.ActiveMinor ?? 0) > 0) return false; // already on this order

        // Cash over corporate: a cash partial is settled money, corporate stands down.
        // A stale UNSETTLED gift-card partial is replaced by the apply that follows.
        var partials = order.PosPayment?.Partials ?? new List<OrderPartialPayment>();
        // All is true for an empty list, so an order with no partials can take corporate. Any
        // partial that is not a gift card, cash included, blocks the apply.
        return partials.All(p => p.Method == "giftcard");
    }
}
