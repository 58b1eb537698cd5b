using Garvora.Orders;

namespace Garvora.Pos.Money;

/// <summary>The restock part of a refund: a cooked line cannot go back into stock, so a refund restocks by default only when none of its lines is cooked. Service lines and keypad prices are not goods and are never restocked.</summary>
public static class RefundRestock
{
    /// <summary>
    /// Goods may be restocked, Cooked blocks the default restock, and None is never restocked and
    /// never blocks it.
    /// </summary>
    public enum LineKind { Goods, Cooked, None }

    /// <summary>
    /// True marks a culinary type whose line counts as cooked unless a variant or tracked stock
    /// makes it goods. The keys are also the only item types NormalizeItemType keeps.
    /// </summary>
    static readonly Dictionary<string, bool> Culinary = new()
    {
        ["dish"] = true,
        ["product"] = false,
        ["service"] = false,
        ["prep"] = true,
        ["ingredient"] = true,
        ["material"] = false,
        ["packaging"] = false,
    };

    /// <summary>An unknown or missing itemType is a dish.</summary>
    public static string NormalizeItemType(string? raw)
        => raw is not null && Culinary.ContainsKey(raw) ? raw : "dish";

    /// <param name="item">A ReceiptItem; an anonymous keypad price and a service are never restocked.</param>
    /// <param name="catalogItemType">The catalog's item type, used when the line carries none of its own.</param>
    /// <param name="catalogTrackStock">Whether the catalog tracks stock for the item; a tracked item counts as goods.</param>
    public static LineKind LineKindOf(ReceiptItem item, string? catalogItemType = null, bool? catalogTrackStock = null)
    {
        if (string.IsNullOrWhiteSpace(item.ItemId))
        {
            return LineKind.None; // a flat QSR keypad "price", not a menu item
        }

        // The line's own type wins over the catalog's; when both are blank or unknown the line
        // becomes a dish, so it counts as cooked.
        var kind = NormalizeItemType(string.IsNullOrWhiteSpace(item.ItemType) ? catalogItemType : item.ItemType);
        if (kind == "service")
        {
            return LineKind.None; // a service is never put back into stock
        }

        // A variant or a tracked stock makes the line goods, whatever its type.
        if (!string.IsNullOrWhiteSpace(item.VariantId) || catalogTrackStock == true)
        {
            return LineKind.Goods;
        }

        // Only the map's keys reach this point, because NormalizeItemType maps everything else to
        // "dish".
        return Culinary[kind] ? LineKind.Cooked : LineKind.Goods;
    }

    /// <summary>Restock by default only when no line is cooked.</summary>
    public static bool Default(IEnumerable<LineKind> kinds)
        => !kinds.Contains(LineKind.Cooked);

    /// <summary>What POST /money/refunds writes as <c>restockItems</c>: judged over the picked sold lines, or over all sold lines when none of them is picked.</summary>
    public static bool DefaultFor(Receipt receipt, IReadOnlySet<int> pickedIdx, Func<string, string?>? catalogItemType = null)
    {
        // Lines with zero or negative quantity are left out of the judgement.
        var sold = receipt.Items.Where(i => i.Qty > 0).ToList();
        // Picked indexes that match no sold line are ignored; when nothing matches, the whole
        // receipt is judged as if nothing were picked.
        var basis = sold.Where(i => pickedIdx.Contains(i.Idx)).ToList();
        return Default((basis.Count > 0 ? basis : sold).Select(i =>
        {
            var itemId = i.ItemId;
            return LineKindOf(i, itemId is not null && catalogItemType is not null ? catalogItemType(itemId) : null);
        }));
    }
}
