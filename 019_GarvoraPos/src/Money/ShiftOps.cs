using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>
/// Shift (Z) report math — numeric money in integer minor units, ported from
/// `garvora-front/src/services/shiftReport.js` + `domain/reconcile.js` +
/// `domain/tips.js` (buildLocalShiftTotals). Totals/expectedCash use the SAME
/// minor-unit money as ledger.ts/MoneyOps (no cents/100.0 drift).
/// </summary>
public static class ShiftOps
{
    public sealed record Movement(string Type = "", long AmountMinor = 0);
    public sealed record Sale(
        string OrderId = "", string Method = "", long AmountMinor = 0,
        long TipMinor = 0, bool ClosesOrder = false, string Terminal = "");
    public sealed record Refund(string Method = "", long AmountMinor = 0);

    /// <summary>The shift ledger (what the WPF bridge syncs up to the front's
    /// applyShiftLedger). OpeningFloatMinor is a SIGNED int64 (negative = a pre-
    /// float-sale synthetic shift — applyShiftLedger already tolerates it).
    /// CountedMinor null ⇔ the front's null/undefined.</summary>
    public sealed record Ledger
    {
        public long OpeningFloatMinor { get; init; }
        public IReadOnlyList<Movement> Movements { get; init; } = [];
        public IReadOnlyList<Sale> Sales { get; init; } = [];
        public IReadOnlyList<Refund> Refunds { get; init; } = [];
        public long? CountedMinor { get; init; }
    }

    public sealed record Agg(int Count = 0, long TotalMinor = 0);

    public sealed record Report
    {
        public Agg Cash { get; init; } = new();
        public Agg Card { get; init; } = new();
        public Agg Other { get; init; } = new();
        public IReadOnlyDictionary<string, Agg> CardByTerminal { get; init; } = new Dictionary<string, Agg>();
        public Agg Tips { get; init; } = new();
        public long GrossSalesMinor { get; init; }
        public int OrdersCount { get; init; }
        public long PayInMinor { get; init; }
        public long PayOutMinor { get; init; }
        public long DropsMinor { get; init; }
        public Agg RefundsCard { get; init; } = new();
        public Agg RefundsOther { get; init; } = new();
        public long CardNetMinor { get; init; }
        public long ExpectedCashMinor { get; init; }
        public long? CountedMinor { get; init; }
        public long? DiscrepancyMinor { get; init; }

        /// <summary>totalsFromReport: the durable local-only copy (the front's
        /// localTotals / local-shift-totals), derived from this report.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public LocalTotals Totals => new(OrdersCount, Cash.TotalMinor, Card.TotalMinor, Other.TotalMinor, GrossSalesMinor);
    }

    /// <summary>The durable local-only shift totals (front localTotals).</summary>
    public sealed record LocalTotals(int OrdersCount = 0, long CashMinor = 0, long CardMinor = 0, long OtherMinor = 0, long GrossSalesMinor = 0)
    {
        public JsonObject ToJson() => new()
        {
            ["ordersCount"] = OrdersCount, ["cashMinor"] = CashMinor, ["cardMinor"] = CardMinor,
            ["otherMinor"] = OtherMinor, ["grossSalesMinor"] = GrossSalesMinor,
        };
    }

    /// <summary>Local shift-id sentinel (the front's LOCAL_SHIFT_ID_PREFIX) — a
    /// local-float shift that never pushes to /shift0/open, so its /shift0/cash
    /// rows must skip at the pair step instead of retrying forever.</summary>
    public const string LocalShiftPrefix = "local-";

    public static string LocalShiftId(string openOpId)
    {
        // Null or blank open op yields "", never a bare prefix, so an empty id cannot look like a
        // local shift.
        var o = (openOpId ?? "").Trim();
        return o.Length == 0 ? "" : LocalShiftPrefix + o;
    }

    public static string OpenOpOf(string shiftId)
    {
        var s = (shiftId ?? "").Trim();
        // Match is ordinal and case-sensitive; any id without the prefix, including server ids,
        // returns "".
        return !s.StartsWith(LocalShiftPrefix, StringComparison.Ordinal) ? ""
            : s[LocalShiftPrefix.Length..];
    }

    // Reference owned by the front's abstract shift (ledger.ts shiftMatchesReference):
    // the server-assigned id, OR the synthetic local id derived from this device's
    // own open op. Never a live server id rebuild for a local open.
    public static bool SameShift(string reference, string id, string openOpId)
    {
        var r = (reference ?? "").Trim();
        // A blank reference never matches, even when id or openOpId are also blank.
        if (r.Length == 0) return false;
        if (!string.IsNullOrEmpty(id) && r == id) return true;
        // The synthetic id is rebuilt from this device's own open op, so a local shift opened
        // elsewhere does not match.
        var synthetic = LocalShiftId(openOpId);
        return synthetic.Length > 0 && r == synthetic;
    }

    /// <summary>Normalise a method/terminal-class string: lowercase; null→"".</summary>
    private static string Norm(string s) => (s ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// buildLocalShiftTotals + shiftReport — the shift Z-report from the shift
    /// ledger (opening float/pay-in/pay-out/drops + sales + refunds +
    /// counted-cash). Tips count per distinct order / sale without an order id
    /// (the front's "debt £0" fix: close-order leg 1 carries the tip on the ONE
    /// payment it writes).
    /// </summary>
    public static Report ShiftReport(Ledger l)
    {
        long payIn = 0, payOut = 0, drops = 0;
        foreach (var m in l.Movements)
        {
            // Zero and negative amounts are ignored, and unknown movement types fall through the
            // switch without effect.
            if (m.AmountMinor <= 0) continue; // Math.max(0, Number(amount()) || 0)
            switch (m.Type)
            {
                case "pay_in": payIn += m.AmountMinor; break;
                case "pay_out": payOut += m.AmountMinor; break;
                case "drop": drops += m.AmountMinor; break;
            }
        }

        var cash = new Agg();
        var card = new Agg();
        var other = new Agg();
        // Sorted with ordinal comparison so the per-terminal breakdown comes out in a stable
        // order.
        var cardByTerminal = new SortedDictionary<string, Agg>(StringComparer.Ordinal);
        var tippedOrders = new HashSet<string>(StringComparer.Ordinal);
        var closedOrders = new HashSet<string>(StringComparer.Ordinal);
        int tipsAnonCount = 0, closedAnon = 0;
        long tipsTotal = 0;
        long grossSales = 0;

        foreach (var s in l.Sales)
        {
            // Non-positive sales are skipped entirely: no bucket, tip or order count.
            if (s.AmountMinor <= 0) continue;
            long amt = s.AmountMinor;
            // Tip is clamped to 0..amount so gross (amt − tip) never goes negative; a tip of 900
            // on a sale of 600 counts as 600 tip and 0 gross.
            long tip = Math.Min(Math.Max(s.TipMinor, 0), amt);
            // Method is trimmed and lowercased, so "Card " matches card; anything other than cash
            // or card, including empty, lands in Other.
            switch (Norm(s.Method))
            {
                case "cash":
                    // Agg is immutable, so each sale replaces the running record.
                    cash = new Agg(cash.Count + 1, cash.TotalMinor + amt);
                    break;
                case "card":
                    card = new Agg(card.Count + 1, card.TotalMinor + amt);
                    {
                        // Terminal keys keep their case, so "T1" and "t1" are separate rows; a
                        // blank terminal is left out of the breakdown but still counted in Card.
                        var terminal = s.Terminal.Trim(); // String(...).trim(), no lowercase
                        if (terminal.Length > 0)
                        {
                            var cur = cardByTerminal.GetValueOrDefault(terminal) ?? new Agg();
                            cardByTerminal[terminal] = new Agg(cur.Count + 1, cur.TotalMinor + amt);
                        }
                    }
                    break;
                default:
                    other = new Agg(other.Count + 1, other.TotalMinor + amt);
                    break;
            }
            // Gross sales exclude tips while the method buckets keep the full amount, so Cash +
            // Card + Other totals equal gross plus tips.
            grossSales += amt - tip;
            tipsTotal += tip;
            var orderId = s.OrderId.Trim(); // String(orderId || '').trim()
            // A tipped order counts once however many tipped legs it has; sales without an order
            // id each count as their own tip.
            if (tip > 0)
            {
                if (orderId.Length == 0) tipsAnonCount += 1;
                else tippedOrders.Add(orderId);
            }
            // Orders are counted only from legs that close them, deduplicated by id; anonymous
            // closing legs each count as one order.
            if (s.ClosesOrder)
            {
                if (orderId.Length == 0) closedAnon += 1;
                else closedOrders.Add(orderId);
            }
        }

        // Card refunds only (the money already left the terminal). Cash refunds
        // flowed through drops so expectedCash already nets them.
        var refundsCard = new Agg();
        var refundsOther = new Agg();
        // Non-positive refunds are skipped; only a "card" method reduces CardNetMinor, every other
        // method is just reported.
        foreach (var r in l.Refunds)
        {
            if (r.AmountMinor <= 0) continue;
            if (Norm(r.Method) == "card") refundsCard = new Agg(refundsCard.Count + 1, refundsCard.TotalMinor + r.AmountMinor);
            else refundsOther = new Agg(refundsOther.Count + 1, refundsOther.TotalMinor + r.AmountMinor);
        }

        // Expected drawer cash is float + cash sales + pay-ins − pay-outs − drops; card, other and
        // refunds never enter it. Example: float 10000, cash 4500, pay-in 500, pay-out 200, drop
        // 3000 gives 11800.
        long expectedCash = l.OpeningFloatMinor + cash.TotalMinor + payIn - payOut - drops;

        return new Report
        {
            Cash = cash, Card = card, Other = other,
            CardByTerminal = new Dictionary<string, Agg>(cardByTerminal, StringComparer.Ordinal),
            Tips = new Agg(tippedOrders.Count + tipsAnonCount, tipsTotal),
            GrossSalesMinor = grossSales,
            OrdersCount = closedOrders.Count + closedAnon,
            PayInMinor = payIn, PayOutMinor = payOut, DropsMinor = drops,
            RefundsCard = refundsCard, RefundsOther = refundsOther,
            CardNetMinor = card.TotalMinor - refundsCard.TotalMinor,
            ExpectedCashMinor = expectedCash,
            CountedMinor = l.CountedMinor,
            DiscrepancyMinor = l.CountedMinor is { } counted ? counted - expectedCash : null,
        };
    }
}
