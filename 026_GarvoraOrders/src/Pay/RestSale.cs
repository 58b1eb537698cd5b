using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Orders.Pay;

public static class RestSale
{
    /// <summary>
    /// A rest partial that registered its own receipt (§7.1). Card partials live under
    /// <c>prior_&lt;shiftId&gt;_&lt;ts&gt;</c>, cash under <c>p_&lt;ts&gt;</c>. Loyalty/account/adv
    /// partials (<c>lp_</c>/<c>acc_</c>/<c>adv_</c>) took no receipt line and must NOT change the
    /// closing receipt's id or split.
    /// </summary>
    public static bool IsRegisterReceiptPart(PartialView p)
    {
        // A null partial or one without an id never counts as a receipt part.
        var id = p?.Id;
        if (id is null) return false;
        if (p.OwnReceipt) return true;
        // Loyalty, account and advance partials are excluded by method before the id prefix is
        // checked, so a matching prefix alone is not enough.
        if (p.Method is not ("cash" or "card" or "other")) return false;
        return id.StartsWith("p_", StringComparison.Ordinal) || id.StartsWith("prior_", StringComparison.Ordinal);
    }

    public static IReadOnlyList<PartialView> ReceiptParts(IReadOnlyList<PartialView> partials) =>
        (partials ?? Array.Empty<PartialView>()).Where(IsRegisterReceiptPart).ToList();

    /// <summary>The closing uniq for a rest sale: base order id + <c>_rest</c> + the count of register-receipt parts, else plain.</summary>
    public static string ClosingFiscalOpId(string orderId, IReadOnlyList<PartialView> partials)
    {
        // Only receipt parts count, so adding a loyalty partial leaves the closing id unchanged;
        // two card or cash parts give "orderId_rest2".
        var n = ReceiptParts(partials).Count;
        return n == 0 ? orderId : $"{orderId}_rest{n}";
    }

    /// <summary>itemKey → qty already shown on a previous part's FROZEN receipt.</summary>
    public static IReadOnlyDictionary<string, double> PaidQty(IReadOnlyList<PartialView> partials)
    {
        var paid = new Dictionary<string, double>();
        foreach (var p in ReceiptParts(partials))
            foreach (var (key, qty) in p.ItemRefs)
                paid[key] = paid.GetValueOrDefault(key) + (double.IsFinite(qty) ? qty : 0);
        return paid;
    }

    /// <summary>
    /// A negative or missing included tip counts as zero, so it can never raise the amount
    /// attributed to goods.
    /// </summary>
    private static long TipIn(PartialView p) => Math.Max(0L, SafeRound(p.TipIncludedMinor ?? 0));

    /// <summary>The rest sale after the receipt parts: the items still unpaid, the rest total, the items' total, their difference and the rest tip.</summary>
    public static RestSalePlan Plan(IReadOnlyList<ReceiptItemInput> receiptItems,
        IReadOnlyList<PartialView> partials, long chargedTotalMinor, long tipMinor)
    {
        var parts = ReceiptParts(partials);
        if (parts.Count == 0)
            return new RestSalePlan(false, receiptItems, 0, receiptItems.Sum(i => SafeRound(i.LineTotal * 100)), 0, tipMinor);

        var paid = PaidQty(parts);
        var restItems = new List<ReceiptItemInput>();
        foreach (var item in receiptItems)
        {
            // Rounding to three decimals absorbs float noise from summed partial quantities, so 1
            // − 0.999999 does not leave a phantom remainder.
            var rest = Round3(item.Qty - (item.LineId != null ? paid.GetValueOrDefault(item.LineId) : 0));
            // A line fully paid before, or overpaid, drops out of the rest sale.
            if (rest <= 1e-9) continue;
            // Unpaid lines keep their original prices untouched; only partly paid lines are
            // rescaled.
            if (rest >= item.Qty) restItems.Add(item);
            else
            {
                // The line total is prorated by the remaining share, e.g. 3 at 300.00 with 1 paid
                // gives 200.00, and the unit price is rederived from it.
                var restLine = Receipts.ExactRound2(item.LineTotal * rest / item.Qty);
                restItems.Add(item with { Qty = rest, LineTotal = restLine, UnitPrice = Receipts.ExactRound2(restLine / rest) });
            }
        }

        var paidTip = parts.Sum(TipIn);
        var restTip = Math.Max(0L, tipMinor - paidTip);
        // The rest total excludes the whole tip and every part's goods amount (its amount less its
        // included tip), and is clamped at zero.
        var rawRest = Math.Max(0L, chargedTotalMinor - tipMinor
            - parts.Sum(p => SafeRound(p.AmountMinor) - TipIn(p)));
        var rawItems = restItems.Sum(i => SafeRound(i.LineTotal * 100));
        // The difference is only ever an excess of the rest total over the items, never negative.
        return new RestSalePlan(true, restItems, rawRest, rawItems, Math.Max(0L, rawRest - rawItems), restTip);
    }

    /// <summary>Per receipt part → the tender total (amount + tip) and the tip it includes, as major-unit
    /// <c>double</c> values rounded to the cent by <c>Receipts.ExactRound2</c>; parts without a positive
    /// amount are dropped.</summary>
    public static IReadOnlyList<PaymentShare> PartTenders(IReadOnlyList<PartialView> partials) =>
        ReceiptParts(partials).Select(p =>
        {
            // A separate tip, unlike the included one, is added on top of the part amount for the
            // tender total.
            var tip = Math.Max(0L, SafeRound(p.TipMinor.GetValueOrDefault()));
            var tipIncluded = TipIn(p);
            var amount = SafeRound(p.AmountMinor) + tip;
            // The tip row reports both kinds of tip together and is left null when there is none.
            var includedTipRow = tip + tipIncluded;
            return new PaymentShare(p.Method ?? "other", Receipts.ExactRound2(amount / 100.0),
                includedTipRow > 0 ? Receipts.ExactRound2(includedTipRow / 100.0) : null,
                string.IsNullOrWhiteSpace(p.ShiftId) ? null : p.ShiftId);
        }).Where(s => s.Amount > 0).ToList();

    /// <summary>
    /// The fiscal registration wants whole (<b>int</b>) prices in kopeks. The check discount is
    /// spread over the lines first; an integer qty that does not divide evenly becomes two lines a
    /// kopek apart, and a <b>fractional</b> qty's missing kopeks carry on to the next line. The
    /// <b>service fee</b> is added as its own line and takes the last carry.
    /// </summary>
    public static IReadOnlyList<FiscalItemLine> FiscalItems(IReadOnlyList<ReceiptItemInput> items,
        long serviceFeeMinor, string serviceFeeLineName, long checkDiscountMinor)
    {
        // A negative or non-finite line total falls back to unit price times quantity, with a
        // non-positive quantity treated as one.
        var totals0 = items.Select(it => it.LineTotal >= 0 && double.IsFinite(it.LineTotal) ? SafeRound(it.LineTotal * 100) : SafeRound(SafeRound(it.UnitPrice * 100) * (it.Qty > 0 ? it.Qty : 1))).ToList();
        var shares = AllocateCheckDiscount(totals0, checkDiscountMinor,
            items.Select(it => LineFloorMinor(it.MinUnitPrice, it.Qty)).ToList());
        var receiptItems = new List<FiscalItemLine>();
        long carry = 0;
        for (var idx = 0; idx < items.Count; idx++)
        {
            var it = items[idx];
            var name = it.Options is not null ? it.Name + " (" + it.Options + ")" : it.Name;
            // Carry from the previous line is added before splitting so the missing kopeks move
            // forward instead of being lost.
            var rawTotal = totals0[idx] - shares[idx] + carry;
            var (lines, leftover) = ExactFiscalLines(name, it.Qty, Math.Max(0, rawTotal));
            // A negative raw total is printed as zero and its deficit is carried on to reduce
            // later lines.
            carry = leftover + Math.Min(0, rawTotal);
            receiptItems.AddRange(lines);
        }
        if (serviceFeeMinor > 0)
            receiptItems.Add(new FiscalItemLine(serviceFeeLineName,
                (int)Math.Max(0, serviceFeeMinor + carry), 1, null));
        return receiptItems;
    }

    /// <summary>
    /// Distributes a <c>checkDiscount</c> across lines,
    /// proportionally to each line's total (with the rounding remainder given to the last ones).
    /// <paramref name="floorsMinor"/> (restaurant-side-02) is each line's minimum post-discount
    /// total; when given, the share is capped at (total−floor) and the shortfall is rebalanced onto
    /// the still-uncapped lines, so lines that fit raise to cover it. Sum =
    /// min(discount, Σ totals).
    /// </summary>
    public static IReadOnlyList<long> AllocateCheckDiscount(IReadOnlyList<long> totals0, long discountMinor, IReadOnlyList<long> floorsMinor = null)
    {
        var totals = totals0.Select(t => Math.Max(0L, t)).ToList();
        var total = totals.Sum();
        // The discount is clamped to between zero and the sum of non-negative totals, so the
        // shares never exceed the bill.
        var d = Math.Min(Math.Max(0L, discountMinor), total);
        if (d == 0 || total == 0) return totals.Select(_ => 0L).ToList();

        if (floorsMinor is not null && floorsMinor.Any(f => f > 0))
            return AllocateWithFloors(totals, d, floorsMinor);

        // Floor shares leave at most one kopek per line undistributed; e.g. 100 split over totals
        // 1,1,1 gives 33,33,33 and the remainder of 1 goes to the last line.
        var shares = totals.Select(t => FloorDiv(d * t, total)).ToList();
        var remainder = d - shares.Sum();
        for (var i = totals.Count - 1; i >= 0 && remainder > 0; i--)
        {
            // No line's share ever exceeds its own total.
            var give = Math.Min(totals[i] - shares[i], remainder);
            shares[i] += give;
            remainder -= give;
        }
        return shares;
    }

    /// <summary>
    /// category-discount-02 floor-capped variant: per-line share of min(discount,Σ totals), capped at
    /// (total−floor) with deficit re-spilled onto uncapped lines.
    /// </summary>
    private static IReadOnlyList<long> AllocateWithFloors(List<long> totals, long d, IReadOnlyList<long> floorsMinor)
    {
        var n = totals.Count;
        var maxByFloor = totals.Select((t, i) => Math.Max(0L, t - Math.Max(0L, i < floorsMinor.Count ? floorsMinor[i] : 0L))).ToArray();
        var shares = new long[n];
        var capped = new bool[n];
        // Each pass caps at least one more line or stops, so n+1 passes are enough to settle.
        for (var pass = 0; pass <= n; pass++)
        {
            long sumU = 0, sumC = 0;
            for (var i = 0; i < n; i++)
            {
                if (capped[i]) sumC += shares[i];
                else sumU += totals[i];
            }
            var rem = d - sumC;
            // When nothing uncapped remains or capped lines already cover the discount, the
            // uncapped lines take nothing.
            if (sumU <= 0 || rem <= 0) { for (var i = 0; i < n; i++) if (!capped[i]) shares[i] = 0; break; }
            var anyOver = false;
            for (var i = 0; i < n; i++)
                if (!capped[i] && FloorDiv(rem * totals[i], sumU) > maxByFloor[i])
                {
                    shares[i] = maxByFloor[i]; capped[i] = true; anyOver = true;
                }
            if (!anyOver) { for (var i = 0; i < n; i++) if (!capped[i]) shares[i] = FloorDiv(rem * totals[i], sumU); break; }
        }
        var leftover = d - shares.Sum();
        // Rounding leftover goes first to lines still under their floor cap, from the last line
        // back.
        for (var i = n - 1; i >= 0 && leftover > 0; i--)
        {
            var give = Math.Min(maxByFloor[i] - shares[i], leftover);
            if (give > 0) { shares[i] += give; leftover -= give; }
        }
        // Only if floors leave no room is the floor given up, down to the line's full total, so
        // the discount sum still holds.
        for (var i = n - 1; i >= 0 && leftover > 0; i--)
        {
            var give = Math.Min(totals[i] - shares[i], leftover);
            shares[i] += give; leftover -= give;
        }
        return shares;
    }

    /// <summary>
    /// Unit-price floor as an integer minor-unit guard (restaurant-side-02 p.13) — the C#
    /// port of <c>lineFloorMinor</c>: <c>ceil(round(minUp*100) * qtyForPosition)</c>, keeping a
    /// caps-coerced line at/above the guard by floats. No floor → 0 (no cap).
    /// </summary>
    public static long LineFloorMinor(double? minUnitPrice, double qty)
    {
        if (minUnitPrice is not { } m || !double.IsFinite(m) || m <= 0) return 0;
        var q = qty > 0 ? qty : 1;
        // The unit floor is rounded half up to kopeks before multiplying by quantity.
        var unitMinor = Math.Floor(m * 100 + 0.5);
        // The 1e-6 guard stops float error such as 150.0000001 from rounding the floor up by a
        // kopek.
        return (long)Math.Ceiling(unitMinor * q - 1e-6);
    }


    /// <summary>
    /// Split one line into integer-priced receipt lines whose total is exactly the target in kopeks.
    /// An integer quantity that does not divide the total evenly becomes [quantity−remainder at the
    /// unit, remainder at unit+1]; exact multiples stay one line. A fractional quantity stays one line
    /// at the rounded unit price, and the kopeks it misses are returned as the leftover to carry.
    /// </summary>
    internal static (IReadOnlyList<FiscalItemLine> Lines, long LeftoverMinor) ExactFiscalLines(
        string name, double qty, long targetMinor)
    {
        var q = qty > 0 ? qty : 1;
        // Whole quantities can always be split exactly; a negative target falls through to the
        // fractional path.
        if (q % 1 == 0 && targetMinor >= 0)
        {
            var units = (long)q;
            var floor = FloorDiv(targetMinor, units);
            var remainder = targetMinor - floor * units;
            if (remainder == 0)
                return (new[] { new FiscalItemLine(name, (int)floor, q, null) }, 0);
            // E.g. 1000 kopeks over 3 gives 2 lines at 333 and 1 at 334.
            return (new[]
            {
                new FiscalItemLine(name, (int)floor, units - remainder, null),
                new FiscalItemLine(name, (int)(floor + 1), remainder, null),
            }, 0);
        }
        var unitMinor = SafeRound(targetMinor / q);
        return (new[] { new FiscalItemLine(name, (int)unitMinor, q, null) },
            targetMinor - SafeRound(unitMinor * q));
    }

    // Floor toward −∞. For positive totals this is ordinary integer division.
    private static long FloorDiv(long a, long b)
    {
        var q = a / b;
        // C# division truncates toward zero, so a negative result with a remainder is stepped down
        // by one.
        return a % b != 0 && (a < 0) != (b < 0) ? q - 1 : q;
    }

    private static long SafeRound(double v) => double.IsFinite(v) ? (long)Math.Floor(v + 0.5) : 0L;
    private static double Round3(double v) => Math.Floor(v * 1000 + 0.5) / 1000;
}
