// The order-screen "N people · equal" plan as renderer-agnostic host logic, as it now runs the shared .NET ledger. Each part
// is roughly a 1/N share of what remains (tip excluded), the last enough to cover it, and every share is its own checkout.
// Proportional progress means a discount or voucher that cuts the remaining scales the shares too. Ported so a desktop client
// shows the guest the same plan the web renders; the renderer slice is covered by a parity test and owned by the web or its
// offline catch-up meanwhile. Parity with the PWA screen-order-new-lifecycle.ts splitPlan/ensureSplitPartTip/splitPartCheckout.

namespace Garvora.Pos.Money;

using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Pos.Taking;

/// <summary>The order-screen "N people · equal" plan: each tap is one share of what is still owed, with the last part closing
/// it. Every share goes to the shared ledger (its tip first, then its lines). Parity with the PWA equalSplit plan.</summary>
public static class EqualSplit
{
    /// <summary>The command recorded for an equal share; parts of a plan never share an id with another plan.</summary>
    public const string CommandId = "equalSplit";

    /// <summary>The partial-payment mode for equal shares, so the post-payment tip apply leaves them alone: each part
    /// already carries its own tip.</summary>
    public const string Mode = "equal";

    /// <summary>Two people is the smallest split that is not the whole bill; the server caps the same way.</summary>
    public const int MinParts = 2;

    /// <summary>The most shares the plan offers, matching the PWA stepper.</summary>
    public const int MaxParts = 30;

    /// <summary>The smallest payable unit of <paramref name="currency"/> in minor units: a zero-decimal currency's unit is 100
    /// minor (one whole unit), every other currency's unit is 1. Mirrors the web money.ts unitMinorFor; the offline share math
    /// keeps its previous behaviour on the absent/invalid input only.</summary>
    public static long UnitMinor(string? currency)
        => !string.IsNullOrWhiteSpace(currency) && BillMoney.IsZeroDecimal(currency) ? 100 : 1;

    /// <summary>The next share's amount: an even share rounded to a whole unit of the currency, capped at what remains; the last
    /// part owes exactly the remainder. The web uses 100 fixed; the native client rounds to the currency's own unit so a
    /// zero-decimal bill never owes an odd 50 minor.</summary>
    public static long ShareMinor(long remaining, int remainingParts, string? currency = null)
    {
        // A negative remainder, for example after an overpayment, is treated as nothing owed.
        long r = Math.Max(0, remaining);
        // The last part, or a non-positive count, takes the exact remainder unrounded, so the plan
        // always closes to zero.
        if (remainingParts <= 1)
            return r;
        // Zero-decimal currencies round to 100 minor, so shares never carry a fractional unit.
        long unit = UnitMinor(currency);
        // The rounding works in whole currency units, then scales back to minor units. For 1000
        // minor, unit 1 and 3 parts, 333.33 rounds to 333. For 1050 minor, unit 100 and 2 parts,
        // 5.25 rounds to 5, giving 500.
        long share = GuestCheck.JsRound((double)r / unit / remainingParts) * unit;
        // The cap keeps the share within what remains. The share can still round to zero: 80
        // minor, unit 100 and 2 parts gives 0.
        return Math.Max(0, Math.Min(r, share));
    }

    /// <summary>How many shares of the equal plan are already paid: the active order's partial payments carry their mode.</summary>
    public static int SharesPaid(IEnumerable<OrderPartialPayment>? partials)
        => (partials ?? Array.Empty<OrderPartialPayment>()).Count(IsEqualPart);

    /// <summary>Whether a recorded partial was one share of an equal plan.</summary>
    public static bool IsEqualPart(OrderPartialPayment p) => p?.Mode == Mode;

    /// <summary>The shares left to pay, never fewer than one.</summary>
    public static int PartsLeft(int parts, int sharesPaid) => Math.Max(1, parts - Math.Max(0, sharesPaid));

    /// <summary>What is still owed: the order target less what its partial payments already settled and were folded in (the same
    /// shape the offline order-service nextPartBreakdown works on, which the V2 order service supersedes once online).</summary>
    public static long RemainingMinor(long billTargetMinor, IReadOnlyList<PartialView> partials)
        => Math.Max(0, billTargetMinor - (partials ?? Array.Empty<PartialView>()).Sum(p => GuestCheck.JsRound(p.AmountMinor)));

    /// <summary>The split count to open the plan with, until the cashier picks one: the next share after the shares already paid
    /// (never below two) or, standing before the first share, the table's guest count.</summary>
    public static int DefaultParts(int sharesPaid, int? guests)
        => Math.Clamp(Math.Max(sharesPaid + 1, guests is > 1 ? guests.Value : 2), MinParts, MaxParts);

    /// <summary>The current share of <paramref name="parts"/> over what remains: the number of the next share, that share's
    /// amount (tip excluded, the part's own tip added at checkout), and whether it settles what remains.</summary>
    public static Share Compute(long billTargetMinor, IReadOnlyList<PartialView> partials, int sharesPaid, int parts, string currency)
    {
        // Counts outside 2 to 30 are pulled into range, so 0 or 1 still plans two shares.
        int n = Math.Clamp(parts, MinParts, MaxParts);
        // Same shares re-derived against what remains: a discount or voucher that cuts the remaining
        // scales the shares down with it, and the cashier-chosen count is the ceiling except on the
        // last share, which covers whatever is left (PWA lifecycle splitPlan).
        long remaining = RemainingMinor(billTargetMinor, partials);
        // This is never below one. Once paid shares reach the count, the next share is the whole
        // remainder.
        int left = PartsLeft(n, sharesPaid);
        long share = ShareMinor(remaining, left, currency);
        // One minor unit of slack lets a share that falls a cent short still count as settling the
        // bill. With 1001 remaining, a share of 1000 covers it. Nothing covers when nothing
        // remains.
        bool covers = remaining > 0 && share + 1 >= remaining;
        // The index is capped at the count, so extra paid shares still show as the last share
        // rather than beyond it.
        return new Share(Parts: n,
            Index: Math.Min(n, sharesPaid + 1),
            Left: left,
            RemainingMinor: remaining,
            ShareMinor: share,
            Covers: covers);
    }

    /// <summary>The next share as one cash checkout (PWA splitPartCheckout): the part's own tip, its products as lines through
    /// the same rounding-aware fiscal builder the checkout logs with, and the remainder as the service fee. The method is not
    /// known before the cashier confirms, so the caller logs the plan and fills the method in afterwards.</summary>
    public static GuestCheck.PartPlan Plan(Share s, long billTargetMinor, long billTipMinor,
        IReadOnlyList<PartialView> prior, string partLineName, string serviceFeeLineName)
    {
        // The tip over this share on top of what is already paid, capped at the order tip (PWA tipMinorForAmount
        // with the part as raw amount, lifecycle `gross`, which is cap 0).
        long tip = GuestCheck.PartTipMinor(billTipMinor, billTargetMinor, s.ShareMinor, s.Covers, prior);
        // A part is one check: the rounded whole goes out as a single line so the receipt sums to what was paid, and
        // the cents left once the tip is set aside are the service fee instead of a second TIP-named line.
        double flat = Math.Max(0, s.ShareMinor - tip) / 100d;
        // This is one line of quantity 1 whose unit price and total are both the share less its
        // tip.
        IReadOnlyList<ReceiptItemInput> webItems = new[] { new ReceiptItemInput(null, partLineName, null, 1, flat, flat, null, null, null) };
        IReadOnlyList<FiscalItemLine> fiscal = RestSale.FiscalItems(webItems, 0, serviceFeeLineName, 0);
        // The amount is the whole share, with the tip inside it. Equal parts carry no separate service fee.
        return new GuestCheck.PartPlan(s.ShareMinor, s.Covers, tip, ServiceFeeMinor: 0, webItems, fiscal);
    }

    /// <summary>The command payload of one equal share: its own tip as <c>tipIncludedMinor</c> (the V2 order service adds it
    /// to the targets and the valley invariant allows it).</summary>
    public static JsonObject PartJson(string partId, GuestCheck.PartPlan plan, string method, string nowIso, string? shiftId, string? receiptId)
    {
        // The "equal" mode is what lets SharesPaid count this part and makes the later tip apply
        // skip it.
        var json = new JsonObject
        {
            ["id"] = partId,
            ["amountMinor"] = plan.AmountMinor,
            ["method"] = method,
            ["mode"] = Mode,
            ["paidAt"] = nowIso,
        };
        // A blank shift id is left out of the payload rather than written as empty.
        if (!string.IsNullOrWhiteSpace(shiftId)) json["shiftId"] = shiftId;
        // The tip key appears only when this part carries a positive tip.
        if (plan.TipMinor > 0) json["tipIncludedMinor"] = plan.TipMinor;
        // The receipt id is omitted when blank, the same way as the shift id.
        if (!string.IsNullOrWhiteSpace(receiptId)) json["receiptId"] = receiptId;
        return json;
    }

    /// <summary>One equal share of what is owed (the PWA equalSplit plan values).</summary>
    public sealed record Share(int Parts, int Index, int Left, long RemainingMinor, long ShareMinor, bool Covers);
}
