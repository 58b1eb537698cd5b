using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Orders.Logic;

namespace Garvora.Orders.Bill;

/// Guest bill math = Web Shared calculateOrderTotals + PaymentMath (one kernel).
public static class BillBuilder
{
    /// <summary>
    /// Statuses are compared exactly as written, so a "Cancelled" in a different case still counts
    /// as active.
    /// </summary>
    private static readonly HashSet<string> Inactive = new()
    {
        "cancelled", "rejected",
    };

    /// Subtotal/DS/SC/Tip/Total + paid/due — cashier Guard = this kernel.
    public static BillData Build(
        OrderFile order, BillHeader header, string? currency, MenuNames menuNames,
        bool locationTaxOnTop = false)
    {
        // A null method means no cash discount is applied, so the bill shows the total before any
        // cash discount.
        var quote = PayCalc.Quote(order, currency, method: null);
        return new BillData(
            header,
            currency,
            ActiveItems(order).Select(i => Line(i, menuNames)).ToList(),
            quote.Subtotal, quote.OrderDiscount, quote.ServiceFee, quote.Tip,
            quote.BillTotal, quote.Paid,
            quote.Due,
            quote.FullyCovered
                || order.PaymentStatus?.Trim().ToLowerInvariant() == "paid",
            string.IsNullOrWhiteSpace(order.PosPayment?.PrecheckAt) ? null : order.PosPayment!.PrecheckAt,
            quote.DeliveryFee,
            GuestBillParity.Diffs(order, locationTaxOnTop),
            quote.Tax,
            quote.TaxCaption,
            quote.Packaging,
            quote.PackagingQty,
            // Prefer the gateway's exact locations-list name; fallback Ambalaj.
            order.PackagingFee?.Name?.Trim() is { Length: > 0 } pn ? pn : null);
    }

    /// Check line for an order item.
    /// <paramref name="locale"/> decides modifier-prefix case; pass the UI language
    /// (non-null) on a live desktop/table host when the bill fires before any repaint
    /// flipped the word cache (Web <c>getModifierPrefix(locale)</c> parity).
    public static BillLine Line(OrderItem item, MenuNames menuNames, string? locale = null)
    {
        // Option keys: variants / addons = option UUID keys; groups = group + OPTION UUIDs
        // (Web printReceiptContent resolves both). Every bill + KDS path uses this resolver.
        string Resolve(string key) => menuNames.Options.TryGetValue(key, out var n) ? n : key;
        // If no locale is passed, the current UI locale picks the case of the modifier prefix.
        var parts = OptionParts(item, Resolve, locale ?? ModifierPrefixWords.UiLocale());
        // The stored item name comes first, then the catalog name, and the raw item id is the last
        // fallback.
        var name = !string.IsNullOrWhiteSpace(item.ItemName)
            ? item.ItemName
            : menuNames.Items.TryGetValue(item.ItemId, out var cat) ? cat : item.ItemId;
        // A note that is empty or only spaces is stored as null so no blank note line prints.
        var note = item.Note?.Trim();
        return new BillLine(item.LineId, name,
            parts.Count == 0 ? null : string.Join(", ", parts),
            string.IsNullOrEmpty(note) ? null : note,
            item.Quantity, item.SoldByWeight == true, item.TotalPrice);
    }

    /// <summary>
    /// Filters on the effective workflow status, not the raw status field.
    /// </summary>
    public static IEnumerable<OrderItem> ActiveItems(OrderFile order) =>
        order.Items.Where(i => !Inactive.Contains(OrderAcceptance.EffectiveWorkflowStatus(i)));

    // Modifier option keys resolved like Web `printReceiptContent` (variants + addons +
    // groups); shared by every bill + KDS path via BillModel.Line.
    public static List<string> OptionParts(OrderItem item, Func<string, string> resolve, string locale)
    {
        var parts = new List<string>();
        var variants = item.Variants;
        // Parts are added in a fixed order of variants, addons and then modifier groups, and the
        // bill text follows that order.
        if (variants is { Count: > 0 })
            parts.Add(string.Join(", ", variants.Values.Select(resolve)));
        var addons = item.Addons;
        if (addons is { Count: > 0 })
            parts.Add(string.Join(", ", addons.Select(resolve)));
        var modifiers = item.Modifiers;
        if (modifiers is not null)
            foreach (var (groupId, options) in modifiers!)
            {
                // A group with no known name shows its raw key as the title.
                var title = resolve(groupId);
                // Same grouped-repeat-count as Web/bill: per-group prefix override from
                // the shared catalog (default "{n}x", upper at line start), e.g.
                // "Ekstra: 2x Labne, Kayseri Sucuğu".
                parts.Add($"{title}: {ModifierPrefixWords.GroupOptions(item.ModifierPrefixes, groupId, options, resolve, locale)}");
            }
        return parts;
    }

    /// <summary>
    /// Covered minor like Web <c>PaymentMath.coveredMinor</c>: partial amounts + full-method
    /// remainder (paidAmountMinor beyond partials and their tips, not doubling partials).
    /// All minor via BillMoney.
    /// </summary>
    public static long CoveredMinor(IReadOnlyList<OrderPartialPayment>? partials, double? paidAmountMinor)
    {
        var p = partials ?? [];
        // Non-finite partial amounts and tips count as zero so a single bad entry cannot make the
        // total NaN.
        var partialSum = BillMoney.RoundLong(p.Sum(x => double.IsFinite(x.AmountMinor) ? x.AmountMinor : 0));
        var partialTip = BillMoney.RoundLong(p.Sum(x => x.TipMinor is { } tip && double.IsFinite(tip) ? tip : 0));
        var paid = Math.Max(0L, BillMoney.RoundLong(paidAmountMinor ?? 0d));
        // Only paid money beyond the partials and their tips is added, e.g. partials 500 with tip
        // 50 and paid 700 gives 500 + 150 = 650.
        return partialSum + Math.Max(0L, paid - (partialSum + partialTip));
    }
}

/// Local wall clock off the gateway's absolute createdAt (UTC offset survives).
public static class BillTime
{
    public static string? HhMm(string? iso, TimeZoneInfo? zone = null)
    {
        // Blank or unparsable input gives null rather than a made-up time.
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // A timestamp with no offset is read as UTC, not as local time.
        if (!DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var dt)) return null;
        // InvariantCulture keeps a 24-hour HH:mm format whatever the machine's culture is.
        return TimeZoneInfo.ConvertTime(dt, zone ?? TimeZoneInfo.Local).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string Paper(DateTimeOffset at, TimeZoneInfo? zone = null) =>
        TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local).ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}
