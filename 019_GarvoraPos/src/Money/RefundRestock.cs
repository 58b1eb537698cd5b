namespace Garvora.Pos.Money;

/// <summary>Refund payment-suggestion + line kind (mirror of the PWA's `refundRestock.ts`). Classifies receipt
/// lines as goods, cooked or neither, and suggests the refund default from those kinds.</summary>
public static class RefundRestock
{
    /// <summary>Mirror of the server set in `lib/staff.ts` — a value outside it normalises to `"dish"`.</summary>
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

    /// <summary>`"dish"` for a missing/unrecognised value (mirrors PWA `normalizeItemType`).</summary>
    public static string NormalizeItemType(string? raw) => raw != null && Culinary.ContainsKey(raw) ? raw : "dish";

    /// <summary>
    /// Goods and Cooked drive the refund default; None is ignored by it.
    /// </summary>
    public enum LineKind { Goods, Cooked, None }

    public static LineKind LineKindOf(ReceiptItem item, string? catalogItemType = null, bool? catalogTrackStock = null)
    {
        // A line without an item id never counts, whatever its type.
        if (string.IsNullOrWhiteSpace(item.ItemId)) return LineKind.None;
        // The receipt's own type wins over the catalog's. If both are blank, the line normalises
        // to "dish".
        var type = NormalizeItemType(!string.IsNullOrWhiteSpace(item.ItemType) ? item.ItemType : catalogItemType);
        // Service lines are checked before the stock checks, so they stay None even with a
        // variant.
        if (type == "service") return LineKind.None;
        // A variant or tracked stock makes the line Goods, even for a culinary type like "dish".
        if (!string.IsNullOrWhiteSpace(item.VariantId) || catalogTrackStock == true) return LineKind.Goods;
        // The indexer cannot miss, because NormalizeItemType only returns keys of Culinary.
        return Culinary[type] ? LineKind.Cooked : LineKind.Goods;
    }

    /// <summary>Refund-form initial state: true when NO line is Cooked (incl. an all-None service-only sale).</summary>
    public static bool Default(IEnumerable<LineKind> kinds) => !kinds.Contains(LineKind.Cooked);

    /// <summary>`DefaultFor(selected/all-items)` ⇒ Default; `catalogItemType` supplies kind for catalog-backed lines.</summary>
    public static bool DefaultFor(
        Receipt receipt, IReadOnlySet<int> pickedIdx, Func<string, string?>? catalogItemType = null)
    {
        // Lines with zero or negative quantity never take part.
        var lines = receipt.Items.Where(i => i.Qty > 0).ToList();
        var chosen = lines.Where(i => pickedIdx.Contains(i.Idx)).ToList();
        // If no picked index matches a counted line, all counted lines decide. An empty receipt
        // gives true.
        return Default((chosen.Count > 0 ? chosen : lines)
            .Select(i => LineKindOf(i, i.ItemId is { } id && catalogItemType != null ? catalogItemType(id) : null)));
    }
}
