using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Money;

/// <summary>
/// Pure decisions behind a corporate account redemption — apportioning, keys, the order
/// patch and method eligibility — kept off the screen so the rules have tests.
/// </summary>
public static class CorporateAccounts
{
    /// <summary>
    /// The per-order key written on the account. Carries no personal detail — it only
    /// guards a double claim.
    /// </summary>
    public static string RedeemRef(string orderId) => "pos_" + orderId;

    /// <summary>The portion of this order to charge, never more than the balance holds.</summary>
    public static long CapMinor(long amountDueMinor, long spendableMinor) =>
        Math.Max(0, Math.Min(amountDueMinor, spendableMinor));

    /// <summary>What remains of the order to settle by card or cash once the account covers its part.</summary>
    public static long RemainingMinor(long amountDueMinor, long redeemedMinor) =>
        Math.Max(0, amountDueMinor - redeemedMinor);

    /// <summary>
    /// Whether the account pays for the whole ticket and the charge pass may be skipped.
    /// A shortfall of at most one satang still counts as covered.
    /// </summary>
    public static bool CoversFull(long amountDueMinor, long redeemedMinor) =>
        amountDueMinor > 0 && redeemedMinor > 0 && redeemedMinor + 1 >= amountDueMinor;

    /// <summary>Largest assumable figure once the decision has resolved the three limits.</summary>
    public static long SuggestedMinor(long amountDueMinor, CorporatePreview preview) =>
        CapMinor(amountDueMinor, preview.SpendableMinor);

    /// <summary>
    /// The order's corporate section as a patch. Money rides as integer minor units.
    /// </summary>
    public static JsonObject OrderPatch(OrderCorporate c)
    {
        var patch = new JsonObject();
        if (c.AccountId is { } id)
        {
            patch["accountId"] = id;
        }
        if (!string.IsNullOrWhiteSpace(c.ClientName))
        {
            patch["clientName"] = c.ClientName;
        }
        if (c.EmployeeName is { } employee)
        {
            patch["employeeName"] = employee;
        }
        // Unlike the optional fields, this amount is always written, so a zero clears any earlier
        // redemption.
        patch["redeemedMinor"] = c.ActiveMinor;
        if (c.RedeemRef is { } r)
        {
            patch["redeemRef"] = r;
        }
        if (c.Postpaid)
        {
            patch["billing"] = "postpaid";
        }
        return patch;
    }

    /// <summary>
    /// Whether a corporate redemption may be assumed onto a ticket: not while one is
    /// already active, and only while every partial payment so far is a gift card.
    /// </summary>
    public static bool CanApply(OrderFile order)
    {
        // A null order or an already active redemption blocks applying another, which prevents
        // stacking two charges.
        if (order is null || (order.Corporate?.ActiveMinor ?? 0) > 0)
        {
            return false;
        }
        var partials = order.PosPayment?.Partials ?? [];
        // An empty list passes, so a ticket with no partial payments is eligible.
        return partials.All(p => p.Method == "giftcard");
    }
}
