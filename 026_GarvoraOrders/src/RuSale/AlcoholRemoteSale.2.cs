using Garvora.Core.Localization;
using Garvora.Core.Models;

namespace Garvora.Orders.RuSale;

/// Which orders alcohol may not be taken on, and the lines to refuse.
public static class AlcoholRemoteSale
{
    /// A source counts as remote unless it is empty or the till itself.
    public static bool IsRemoteSaleSource(string? source) =>
        Norm(source) is { Length: > 0 } src && src != "evotor" && src != "pos";

    /// One reading of the order shape, whoever holds it: the order file carries the call and the slot,
    /// the orders list's summary only the type, the source and the slot.
    public static bool IsRemoteSaleOrder(RemoteSaleOrder o)
    {
        // Type is compared trimmed and lower-cased, so " Delivery " counts as delivery.
        var type = Norm(o.OrderType);
        if (type == "delivery")
            return true;
        // Types other than delivery and pickup are never remote, whatever else the order carries.
        if (type != "pickup")
            return false;
        // A pickup is taken away when anything marks it as placed from afar: a call, a remote source,
        // a channel or a slot. OR, not AND.
        return !string.IsNullOrWhiteSpace(o.CallId)
            || IsRemoteSaleSource(o.Source)
            || !string.IsNullOrWhiteSpace(o.Channel)
            || !string.IsNullOrWhiteSpace(o.ScheduledFor);
    }

    /// <summary>
    /// The pickup slot wins; the delivery slot is used only when the pickup one is missing or
    /// blank.
    /// </summary>
    public static RemoteSaleOrder Of(OrderFile file) => new(
        file.OrderType, file.CallId, file.Source, file.Channel,
        string.IsNullOrWhiteSpace(file.Pickup?.ScheduledFor) ? file.Delivery?.ScheduledFor : file.Pickup.ScheduledFor);

    /// <summary>
    /// A summary carries no call or channel, so only source and slot can mark its pickup as remote.
    /// </summary>
    public static RemoteSaleOrder Of(OrderSummary summary) => new(summary.OrderType, null, summary.Source, null, summary.ScheduledFor);

    static string Norm(string? s) => (s ?? "").Trim().ToLowerInvariant();

    /// The order's own lines that `Refuses` them, in the order they sit on the screen — empty unless the
    /// location is Russian and the order is taken away.
    ///
    /// Each line is asked once, keyed on its variant where it has one and on the item otherwise; the
    /// alcohol flag itself is read for the `(item_id, variant_id)` pair.
    public static IReadOnlyList<RuSaleLine> RefusedLines(
        IEnumerable<RuSaleLine> lines, RuSaleIndex index, bool isRuLocation, RemoteSaleOrder? order)
    {
        // Outside Russia, without an order, or for an order not taken away, nothing is refused.
        if (!isRuLocation || order is null || !IsRemoteSaleOrder(order)) return [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var refused = new List<RuSaleLine>();
        foreach (var line in lines)
        {
            // Lines with no item id are skipped and never refused.
            if (string.IsNullOrWhiteSpace(line.ItemId)) continue;
            // Variant ids are trimmed but item ids are not, and keys compare case-sensitively, so
            // a variant and an item with the same text share one key.
            var key = string.IsNullOrWhiteSpace(line.VariantId) ? line.ItemId : line.VariantId.Trim();
            // Only the first line for a key is asked and can be returned; later duplicates are
            // dropped even when they are alcohol.
            if (!seen.Add(key)) continue;
            if (index.SkuRuFlags(line.ItemId, line.VariantId).IsAlcohol) refused.Add(line);
        }
        return refused;
    }

    /// Whether `RefusedLines` would answer non-empty for this item — the line adapter's own question.
    public static bool Refuses(string? itemId, string? variantId, RuSaleIndex index, bool isRuLocation, RemoteSaleOrder? order) =>
        isRuLocation && order is not null && IsRemoteSaleOrder(order)
                    && index.SkuRuFlags(itemId, variantId).IsAlcohol;
}
