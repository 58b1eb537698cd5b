/*
 * Decides whether an order is a remote sale and, if so, which alcohol lines or items a Russian
 * location must refuse. An Of overload first copies order fields into a RemoteSaleOrder.
 * IsRemoteSaleOrder judges that record, and RefusedLines and Refuses combine its result with the
 * location flag and the index's alcohol flag.
 */
using Garvora.Core.Models;

namespace Garvora.Orders.RuSale;

/// Признаки дистанционного заказа, по которым алкоголь в нём не продаётся.
public sealed record RemoteSaleOrder(
    string? OrderType = null,
    string? CallId = null,
    string? Source = null,
    string? Channel = null,
    string? ScheduledFor = null);

public static class AlcoholRemoteSale
{
    /// Любой непустой источник, кроме evotor/pos, — дистанционная продажа.
    public static bool IsRemoteSaleSource(string? source)
    {
        // Null or blank input gives false; case and padding are ignored, so " POS " is not a
        // remote source.
        var t = (source ?? "").Trim().ToLowerInvariant();
        return t.Length > 0 && t != "evotor" && t != "pos";
    }

    public static bool IsRemoteSaleOrder(RemoteSaleOrder o)
    {
        var type = (o.OrderType ?? "").Trim().ToLowerInvariant();
        if (type == "delivery") return true;
        // Delivery is always remote, and any type other than pickup, null included, never is.
        // Pickup is remote only when a call id, a remote source, a channel or a schedule is
        // present.
        if (type != "pickup") return false;
        return !string.IsNullOrWhiteSpace(o.CallId)
            || IsRemoteSaleSource(o.Source)
            || !string.IsNullOrWhiteSpace(o.Channel)
            || !string.IsNullOrWhiteSpace(o.ScheduledFor);
    }

    /// <summary>
    /// The schedule comes from the pickup block when it is non-blank, otherwise from the delivery
    /// block, so it can end up null.
    /// </summary>
    public static RemoteSaleOrder Of(OrderFile file) => new(
        file.OrderType,
        file.CallId,
        file.Source,
        file.Channel,
        string.IsNullOrWhiteSpace(file.Pickup?.ScheduledFor)
            ? file.Delivery?.ScheduledFor
            : file.Pickup.ScheduledFor);

    /// <summary>
    /// A summary has no call id or channel, so only its type, source and schedule decide.
    /// </summary>
    public static RemoteSaleOrder Of(OrderSummary summary) => new(
        summary.OrderType,
        CallId: null,
        summary.Source,
        Channel: null,
        summary.ScheduledFor);

    /// Алкогольные позиции дистанционного заказа в РФ-локации, которые нельзя
    /// продать; каждый вариант (или товар без варианта) — один раз.
    public static IReadOnlyList<RuSaleLine> RefusedLines(
        IEnumerable<RuSaleLine> lines,
        RuSaleIndex index,
        bool isRuLocation,
        RemoteSaleOrder? order)
    {
        if (!isRuLocation || order is null || !IsRemoteSaleOrder(order))
            return Array.Empty<RuSaleLine>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var refused = new List<RuSaleLine>();
        foreach (var line in lines)
        {
            var itemId = line.ItemId;
            if (string.IsNullOrWhiteSpace(itemId)) continue;
            // The key is the trimmed variant id, or the item id when there is no variant, compared
            // case-sensitively. Only the first line for each key is checked.
            var key = string.IsNullOrWhiteSpace(line.VariantId) ? itemId : line.VariantId.Trim();
            if (!seen.Add(key)) continue;
            if (index.SkuRuFlags(itemId, line.VariantId).IsAlcohol) refused.Add(line);
        }
        return refused;
    }

    public static bool Refuses(
        string? itemId, string? variantId, RuSaleIndex index, bool isRuLocation, RemoteSaleOrder? order) =>
        isRuLocation
        && order is not null
        && IsRemoteSaleOrder(order)
        && index.SkuRuFlags(itemId, variantId).IsAlcohol;
}
