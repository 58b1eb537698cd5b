/*
 * Works out what one guest owes when a check is split by guest, and turns that share into a
 * receipt plan and a stored payment part. Order items become Line records, and each child line
 * takes its parent's guest. Compute takes the guest's still-unpaid quantities, after subtracting
 * quantities recorded in prior partials, and prices them as a share of the bill target, capped at
 * what remains unpaid. Plan splits that amount into a tip portion and item lines scaled to fit.
 * PartJson stores the part with its item refs, so later PaidQty calls count those quantities as
 * paid.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Taking;

/// <summary>Bölüşdürmə — pos.ts `guestCheck`/`splitPayPartMinor`/`billGuestNos`/`partItemRefs`/`payPartPlanMinor` tərcüməsi. Məbləğlər qəpik (tam ədəd).</summary>
public static class GuestCheck
{
    /// <summary>`js-round` — yarım halqa YUXARI: floor(v+0.5). .5 = x.5 görünən saylarda ikili dəqiqlik ilə üst-üstə düşür. Mənfi Math.round kimi (−3.5→−3) — hesabda mənfi olmur.</summary>
    internal static long JsRound(double v) => double.IsFinite(v) ? (long)Math.Floor(v + 0.5) : 0; // NaN→0 (pos NaN→NaN)

    /// <summary>`round2` — decimal üzərində MidpointRounding.AwayFromZero. NaN/∞ → 0.</summary>
    internal static double Fixed2(double v) =>
        double.IsFinite(v) ? (double)Math.Round((decimal)v, 2, MidpointRounding.AwayFromZero) : 0;

    /// <summary>Açar/məbləğ — qəpik (tam ədəd). toMinor (pos.ts): money = qəpik/100 → toMinor(money) = qəpik; tipMinor də toMinor-dur (yuxarı-yarım-yuvar jsRound) — cəm səviyyəsində.</summary>
    public static long ToMinor(double major) => JsRound(major * 100);

    /// <summary>
    /// A null or non-positive guest number maps to 0, so Compute with guestNo 0 picks up lines that
    /// have no guest assigned.
    /// </summary>
    private static int GuestOf(Line l) => l.GuestNo is { } g && g > 0 ? g : 0;

    /// <summary>Ödənilmiş miqdar — bütün qismlərin itemRefs-i lineId üzrə toplanır (sonlu olmayan miqdar 0 sayılır).</summary>
    public static IReadOnlyDictionary<string, double> PaidQty(IReadOnlyList<PartialView> partials)
    {
        // Quantities for the same lineId from several partials add up, and a null partials list
        // gives an empty map.
        var paid = new Dictionary<string, double>();
        foreach (var m in partials ?? [])
            foreach (var (lid, qty) in m.ItemRefs)
                if (!string.IsNullOrWhiteSpace(lid))
                    paid[lid] = (paid.GetValueOrDefault(lid)) + (double.IsFinite(qty) ? qty : 0);
        return paid;
    }

    /// <summary>Seçimin qəpik payı; seçim bütün ödənilməmiş miqdarı əhatə edəndə `remaining` qaytarılır.</summary>
    internal static long ItemShareMinor(
        IReadOnlyList<(string LineId, double Qty)> selection, IReadOnlyList<Line> lines,
        long subtotalMinor, long billTargetMinor, long remaining,
        IReadOnlyDictionary<string, double> alreadyPaid)
    {
        // ToDictionary throws on a duplicate LineId. Selection entries whose id is not among lines
        // add nothing to the selected value.
        var byId = lines.ToDictionary(l => l.LineId);
        long selected = 0;
        foreach (var (lid, qty) in selection)
        {
            if (byId.TryGetValue(lid, out var l))
                selected += JsRound(l.UnitPrice * 100 * qty);
        }
        // A selection worth nothing, for example all ids unknown or all prices zero, costs zero
        // rather than a share of remaining.
        if (selected <= 0) return 0;
        var sel = new Dictionary<string, double>();
        foreach (var (lid, qty) in selection) sel[lid] = sel.GetValueOrDefault(lid) + qty;
        // Checked against every line of the bill, not just the selection. Only when the selection
        // covers all unpaid quantity everywhere does this part take the whole remaining, so
        // rounding leftovers land on the last payer. The 1e-9 absorbs floating-point quantity
        // error.
        if (lines.All(l => sel.GetValueOrDefault(l.LineId) + 1e-9 >= Math.Max(0, l.Quantity - alreadyPaid.GetValueOrDefault(l.LineId))))
            return remaining;
        // Otherwise the item value is scaled by target over subtotal: 1000 selected of a 4000
        // subtotal with a 4600 target gives 1150, which is then capped at remaining. With no
        // subtotal, the raw value is used.
        return Math.Min(
            subtotalMinor > 0 ? JsRound((double)selected * billTargetMinor / subtotalMinor) : selected,
            remaining);
    }

    public static Result Compute(
        IReadOnlyList<Line> lines, int guestNo, long subtotalMinor, long billTargetMinor,
        IReadOnlyList<PartialView> partials,
        long serviceFeeMinor = 0, long taxMinor = 0, long tipMinor = 0)
    {
        var paid = PaidQty(partials);
        var mine = lines.Where(l => GuestOf(l) == guestNo).ToList();
        // Each of the guest's lines contributes what is left after paid quantities, never below
        // zero. Lines with under 1e-9 left drop out.
        var selection = mine.Select(l => (l.LineId, Qty: Math.Max(0, l.Quantity - paid.GetValueOrDefault(l.LineId))))
            .Where(r => r.Qty > 1e-9).ToList();
        var partialSum = (partials ?? []).Sum(p => JsRound(p.AmountMinor));
        // Floored at zero, so an overpaid bill yields a zero share instead of a negative one.
        var remaining = Math.Max(0, billTargetMinor - partialSum);
        // ItemShareMinor receives all lines, not only this guest's, because its full-coverage
        // check spans the whole bill.
        var total = selection.Count > 0
            ? ItemShareMinor(selection, lines, subtotalMinor, billTargetMinor, remaining, paid)
            : 0;
        var byId = mine.ToDictionary(l => l.LineId);
        // The ratio is the guest's unpaid item value over the bill subtotal: 1000 of 4000 gives
        // 0.25, so a 400 service fee shows as 100. It feeds only the fee, tax and tip breakdown,
        // not TotalMinor.
        var ratio = subtotalMinor > 0 ? (double)JsRound(selection.Sum(r =>
                                         (byId.TryGetValue(r.LineId, out var l) ? l.UnitPrice : 0) * 100 * r.Qty)) /
                                     subtotalMinor
            : 0;
        // Empty means the guest has no lines at all. Settled means the guest has lines but none of
        // them has unpaid quantity.
        return new Result(
            guestNo, selection, JsRound(selection.Sum(r =>
                (byId.TryGetValue(r.LineId, out var l) ? l.UnitPrice : 0) * 100 * r.Qty)),
            Share(serviceFeeMinor), Share(taxMinor), Share(tipMinor), total, mine.Count == 0,
            mine.Count > 0 && selection.Count == 0);
        long Share(long v) => v <= 0 ? 0 : JsRound(v * ratio);
    }

    public static IReadOnlyList<Line> LinesOf(OrderFile order, Func<OrderItem, string>? nameOf = null)
    {
        // Items without a LineId are dropped. Unit price is total price over quantity rounded to
        // two decimals, and zero when quantity is not positive.
        var lines = BillBuilder.ActiveItems(order).Where(i => !string.IsNullOrWhiteSpace(i.LineId)).Select(i => new Line(
            i.LineId,
            nameOf?.Invoke(i) ?? (i.ItemName ?? i.ItemId),
            Fixed2(i.Quantity > 0 ? i.TotalPrice / i.Quantity : 0),
            i.Quantity,
            i.GuestNo,
            string.IsNullOrWhiteSpace(i.ParentLineId) ? null : i.ParentLineId)).ToList();
        // Üst məhsulun qonağı içindəki mallara (modifikator, birləşdirilmiş yan) köçürülür —
        // qonaq bölgüsü `guestNo` oxuyur.
        return FollowGuest(lines);
    }

    /// <summary>Məlum ÜST məhsula bağlı satırlar həmin üst məhsulun qonağında sayılır; üst məhsulu olmayanlar qonağını özləri saxlayır.</summary>
    public static IReadOnlyList<Line> FollowGuest(IReadOnlyList<Line> lines)
    {
        var guestOf = new Dictionary<string, int?>();
        // Only lines without a parent are registered, so a line whose parent is itself a child, or
        // is absent, keeps its own guest.
        foreach (var l in lines) if (l.ParentLineId is null) guestOf[l.LineId] = l.GuestNo;
        return [.. lines.Select(l =>
        {
            if (l.ParentLineId is not { } p || !guestOf.TryGetValue(p, out var g) || g == l.GuestNo) return l;
            // The child takes the parent's guest even when that guest is null.
            return l with { GuestNo = g };
        })];
    }

    /// <summary>
    /// A missing PosPayment or partials list yields an empty list.
    /// </summary>
    public static IReadOnlyList<PartialView> Partials(OrderFile order) =>
        (order.PosPayment?.Partials ?? []).Select(PartialView.Of).ToList();

    public static Result OfOrder(
        OrderFile order, int guestNo, string currency)
    {
        // The quote's major-unit amounts are converted to minor units with ToMinor before
        // splitting.
        var bill = PayCalc.Quote(order, currency);
        return Compute(
            LinesOf(order), guestNo, ToMinor(bill.Subtotal), ToMinor(bill.BillTotal),
            Partials(order), ToMinor(bill.ServiceFee), ToMinor(bill.Tax), ToMinor(bill.Tip));
    }

    /// <summary>Bəxşiş — qisminə görə bölgü (`partTipMinor`). Qiymətlər qəpik (pos.ts round = yuxarı-yarım-yuvar jsRound).</summary>
    internal static long PartTipMinor(
        long tipMinor, long billTargetMinor, long partMinor, bool covers, IReadOnlyList<PartialView> prior)
    {
        if (tipMinor <= 0 || partMinor <= 0 || billTargetMinor <= 0) return 0;
        var sellable = RestSale.ReceiptParts(prior);
        var allRecorded = sellable.All(p => p.TipIncludedMinor is not null);
        // If this part settles the bill and every prior receipt part recorded its tip, this part
        // takes the tip left over: 400 minus 150 already taken gives 250. Otherwise the tip is
        // proportional: a 1150 part of a 4600 target with a 400 tip gives 100.
        var tip = covers && allRecorded
            ? tipMinor - sellable.Sum(p => Math.Max(0, JsRound(p.TipIncludedMinor ?? 0)))
            : JsRound(partMinor * (double)tipMinor / billTargetMinor);
        // Clamped so the tip is never negative and never exceeds the part itself.
        return Math.Min(partMinor, Math.Max(0, tip));
    }

    /// <summary>Sətirləri verilən məbləğə endirir (endirim minimum qiymət sərhədi ilə bölünür); məbləğ cəmdən böyükdürsə sətirlər dəyişmir və artıq qəpik fərqi qaytarılır.</summary>
    public static (IReadOnlyList<ReceiptItemInput> Items, long RoundDiffMinor) ItemsAtMoney(
        IReadOnlyList<ReceiptItemInput> gross, long moneyMinor)
    {
        // Line totals in minor units, floored at zero per line.
        var totals = gross.Select(it => Math.Max(0, JsRound(it.LineTotal * 100))).ToList();
        long full = totals.Sum();
        var money = Math.Max(0, moneyMinor);
        // When money covers the lines, they stay as they are and the surplus is returned: 1600
        // against 1500 returns 100.
        if (money >= full) return (gross, money - full);
        var target = full - money;
        // The shortfall (300 when lines total 1500 and money is 1200) is spread as per-line
        // discounts by RestSale.AllocateCheckDiscount. Each line's floor comes from its minimum
        // unit price and quantity.
        var shares = RestSale.AllocateCheckDiscount(totals, target, gross.Select(it => RestSale.LineFloorMinor(it.MinUnitPrice, it.Qty)).ToList());
        IReadOnlyList<ReceiptItemInput> adjusted = [.. gross.Select((it, i) =>
        {
            if (shares[i] == 0) return it;
            var lineTotal = (totals[i] - shares[i]) / 100d;
            // Discounted lines get a new total and a unit price recomputed from it. A non-positive
            // quantity divides by 1.
            return it with { LineTotal = lineTotal, UnitPrice = Fixed2(lineTotal / (it.Qty > 0 ? it.Qty : 1)) };
        })];
        return (adjusted, 0);
    }

    public static PartPlan Plan(
        Result gc, IReadOnlyList<Line> lines,
        long billTargetMinor, long billTipMinor, IReadOnlyList<PartialView> partials,
        string serviceFeeLineName,
        Func<string, string>? optionsOf = null, Func<string, string>? itemIdOf = null,
        Func<string, double?>? minUnitPriceOf = null)
    {
        var prior = partials ?? [];
        // The +1 lets a one-minor-unit rounding gap still count as covering the bill.
        var covers = billTargetMinor > 0 &&
                     prior.Sum(p => JsRound(p.AmountMinor)) + gc.TotalMinor + 1 >= billTargetMinor;
        var tipMinor = PartTipMinor(billTipMinor, billTargetMinor, gc.TotalMinor, covers, prior);
        var byId = lines.ToDictionary(l => l.LineId);
        // Refs whose line is not in lines are skipped.
        var gross = gc.Refs.Where(r => byId.ContainsKey(r.LineId)).Select(r =>
        {
            var l = byId[r.LineId];
            return new ReceiptItemInput(itemIdOf?.Invoke(l.LineId), l.Name, optionsOf?.Invoke(l.LineId), r.Qty,
                l.UnitPrice, Fixed2(l.UnitPrice * r.Qty), l.LineId,
                MinUnitPrice: minUnitPriceOf?.Invoke(l.LineId));
        }).ToList();
        // The tip is taken out first, and the items must fit in what is left, never below zero.
        var itemsAmount = Math.Max(0, gc.TotalMinor - tipMinor);
        var (items, roundDiff) = ItemsAtMoney(gross, itemsAmount);
        var itemTotal = items.Sum(it => JsRound(it.LineTotal * 100));
        // This is how far the adjusted items still exceed itemsAmount. When the items were left
        // unchanged, roundDiff makes it zero.
        var serviceFeeMinor = Math.Max(0, itemTotal + roundDiff - itemsAmount);
        var fiscal = RestSale.FiscalItems(items, roundDiff, serviceFeeLineName, serviceFeeMinor);
        // The plan's ServiceFeeMinor slot is filled from roundDiff, which Subtotal subtracts.
        return new PartPlan(gc.TotalMinor, covers, tipMinor, roundDiff, items, fiscal);
    }

    /// <summary>
    /// Random.Next(36) returns 0 to 35, which indexes these 36 characters.
    /// </summary>
    private const string Base36 = "0123456789abcdefghijklmnopqrstuvwxyz";

    /// <summary>Yeni qismin klient id-si (pos.ts `splitNewPartId`) — p_&lt;epoch&gt;_&lt;6 base36&gt;.</summary>
    public static string NewPartId(long? nowMs = null)
    {
        // Passing nowMs fixes only the timestamp; the six-character suffix always comes from
        // Random.Shared.
        var ts = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var rnd = string.Concat(
            Enumerable.Range(0, 6).Select(_ => Base36[Random.Shared.Next(36)]));
        return "p_" + ts.ToString(CultureInfo.InvariantCulture) + "_" + rnd;
    }

    /// <summary>`partItemRefs` json — id/məbləğ/metod/rejim/vaxt + shiftId, tipIncludedMinor, itemRefs, receiptId (boş olanlar yazılmır).</summary>
    public static JsonObject PartJson(
        string partId, PartPlan plan, string method, Result gc, string nowIso, string shiftId, string receiptId)
    {
        var part = new JsonObject
        {
            ["id"] = partId, ["amountMinor"] = plan.AmountMinor, ["method"] = method,
            ["mode"] = "items", ["paidAt"] = nowIso
        };
        if (!string.IsNullOrWhiteSpace(shiftId)) part["shiftId"] = shiftId;
        // A zero tip leaves the tipIncludedMinor key out of the stored part.
        if (plan.TipMinor > 0) part["tipIncludedMinor"] = plan.TipMinor;
        // These refs are what PaidQty later sums, so a saved part marks its quantities as paid for
        // every following split.
        part["itemRefs"] = new JsonArray(gc.Refs.Select(r => (JsonNode)new JsonObject
            { ["lineId"] = r.LineId, ["qty"] = r.Qty }).ToArray());
        if (!string.IsNullOrWhiteSpace(receiptId)) part["receiptId"] = receiptId;
        return part;
    }

    /// <summary>Bir qonağın hesabı. `settled` = o hesab artıq TAM ödənib (qonağın ödənilməmiş malı qalmayıb).</summary>
    public sealed record Result(
        int GuestNo, IReadOnlyList<(string LineId, double Qty)> Refs,
        long SubtotalMinor, long ServiceFeeMinor, long TaxMinor, long TipMinor, long TotalMinor,
        bool Empty, bool Settled);

    /// <summary>`orderLines` — pos.ts `CheckLine`. guestNo/parentLineId üst məhsul hesabının əlavə sətirlərini eyni qonaqda toplamaq üçündür.</summary>
    public sealed record Line(
        string LineId, string Name, double UnitPrice, double Quantity, int? GuestNo,
        string? ParentLineId = null);

    /// <summary>`payPartPlan` — items rejimi. Məbləğlər qəpik.</summary>
    public sealed record PartPlan(
        long AmountMinor, bool Covers, long TipMinor, long ServiceFeeMinor,
        IReadOnlyList<ReceiptItemInput> Items,
        IReadOnlyList<FiscalItemLine> FiscalItems)
    {
        /// <summary>
        /// Each property divides minor units by 100 to give major units. Subtotal is the amount
        /// left after the tip and ServiceFeeMinor.
        /// </summary>
        public double Total => AmountMinor / 100d;
        public double Tip => TipMinor / 100d;
        public double ServiceFee => ServiceFeeMinor / 100d;
        public double Subtotal => (AmountMinor - TipMinor - ServiceFeeMinor) / 100d;
    }
}
