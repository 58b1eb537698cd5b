namespace Garvora.Pos.Service.LabelPrint;

using System.Globalization;
using System.Text.Json;
using Garvora.Core.Json;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Print.Label;

/// <summary>Serving context threaded into <see cref="PosLabelData.Build" />: the currency symbol,
/// the locale for dates, the unit / category / storage label lookups, the supplier-name resolve
/// and the price-tag words.</summary>
public sealed record PosLabelContext(
    string CurrencySymbol,
    string Locale,
    Func<string, string>? UnitLabel = null,
    Func<string, string>? CategoryLabel = null,
    Func<string, string>? StorageLabel = null,
    Func<string, string>? SupplierName = null,
    PriceTagWords? Words = null);

/// <summary>One label print: the stock row plus the per-print inputs the POS already holds —
/// the resolved <see cref="ShelfPrice" />, the last purchase cost, its
/// <c>tracked</c> flag (which suppresses the expiry), the catalog facts and the no-auto-barcode
/// switch.</summary>
public sealed record PosLabelInput(
    LabelProduct Product,
    ShelfPrice? ShelfPrice = null,
    double? LastCost = null,
    bool Tracked = false,
    PriceTagCatalogFacts? Catalog = null,
    bool NoInternalBarcode = false);

/// <summary>The label / price-tag data assembly.</summary>
public static class PosLabelData
{
    /// <summary>
    /// Rejects null, NaN, infinities and negatives; zero counts as a valid price.
    /// </summary>
    private static bool IsPrice(double? v) => v is { } p && double.IsFinite(p) && p >= 0;

    /// <summary>
    /// Prices within half a cent count as equal, so 9.99 and 9.994 match but 9.99 and 9.995 do not.
    /// </summary>
    private static bool SamePrice(double a, double b) => Math.Abs(a - b) < 0.005;

    /// <summary>The shelf-price cascade — an active override, then (for a catalog-linked row) the
    /// variant's own price or the catalog price, then the row's own price, then nothing.
    /// A master row whose own price differs from the catalog price carries it as the compare-at
    /// price.</summary>
    public static ShelfPrice Resolve(LabelProduct p, CdnMenuItem? item)
    {
        PriceOverride? o = CatalogPrice.ActiveOverride(p.AsScan());
        if (!p.CatalogLinked)
        {
            // Rows not linked to the catalog never consult the item: override first, then their
            // own price.
            return o is not null
                ? new ShelfPrice(ShelfPriceSource.Override, o.Price)
                : IsPrice(p.Price) ? new ShelfPrice(ShelfPriceSource.Local, p.Price) : new ShelfPrice(ShelfPriceSource.None);
        }
        double? catalog = item is not null && IsPrice(item.Price) ? item.Price : null;
        // A variant row prefers its own valid price and falls back to the catalog price. A master
        // row always takes the catalog price.
        double? effective = !string.IsNullOrEmpty(p.VariantId) ? (IsPrice(p.Price) ? p.Price : catalog) : catalog;
        // Only a master row (no variant) gets a compare-at price, and only when its own price is
        // valid and differs from the catalog price or no catalog price exists. For example, own
        // 12.50 against catalog 9.99 gives compare-at 12.50.
        double? compareAt =
            string.IsNullOrEmpty(p.VariantId) && IsPrice(p.Price) && !(catalog is { } c && SamePrice(p.Price!.Value, c))
                ? p.Price
                : null;
        // An override wins but still carries the catalog-derived effective and compare-at prices.
        // Without a catalog price, the row's own price is used with source Stock.
        return o is not null
            ? new ShelfPrice(ShelfPriceSource.Override, o.Price, effective, compareAt)
            : effective is not null
                ? new ShelfPrice(ShelfPriceSource.Catalog, effective, effective, compareAt)
                : IsPrice(p.Price) ? new ShelfPrice(ShelfPriceSource.Stock, p.Price, null, compareAt) : new ShelfPrice(ShelfPriceSource.None);
    }

    /// <summary>The catalog facts off one resolved item: the compare-at price (master rows only)
    /// and the sold-by-weight unit (per 100 or per 1000).</summary>
    public static PriceTagCatalogFacts? FactsOf(LabelProduct p, CdnMenuItem? item)
    {
        if (item is null)
        {
            return null;
        }
        double? compareAt = null;
        int? per = null;
        if (item.UnknownFields is { } unknown)
        {
            // Compare-at is read only for master rows, and only when it is numeric.
            if (string.IsNullOrEmpty(p.VariantId) && unknown.TryGetValue("compareAtPrice", out JsonElement ca) &&
                ca.ValueKind == JsonValueKind.Number && ca.TryGetDouble(out double caVal))
            {
                compareAt = caVal;
            }
            // Sold-by-weight is accepted only when enabled and per is exactly 100 or 1000.
            if (unknown.TryGetValue("priceByWeight", out JsonElement w) && w.ValueKind == JsonValueKind.Object &&
                w.TryGetProperty("enabled", out JsonElement on) && on.ValueKind == JsonValueKind.True &&
                w.TryGetProperty("per", out JsonElement pe) && pe.ValueKind == JsonValueKind.Number &&
                pe.TryGetInt32(out int peVal) && (peVal == 100 || peVal == 1000))
            {
                per = peVal;
            }
        }
        return new PriceTagCatalogFacts(compareAt, null, null, per);
    }

    /// <summary>The auto internal barcode for a row's own label: the row id.</summary>
    public static string InternalBarcodeValue(LabelProduct p) => p.Id;

    /// <summary>A locale short date with an ISO fallback.</summary>
    public static string FormatDate(DateTime d, string locale)
    {
        try
        {
            // An empty locale uses "en". An unrecognised culture name falls back to an ISO date.
            return d.ToString("d", CultureInfo.GetCultureInfo(string.IsNullOrEmpty(locale) ? "en" : locale));
        }
        catch (CultureNotFoundException)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Assembles the per-item label data: the enabled fields, the unit / category /
    /// storage values through the injected label lookups, the money line through the shelf
    /// price + the compare-at / sold-by-weight facts, the expiry from the shelf life, the
    /// supplier name, and the code values.</summary>
    public static LabelData Build(PosLabelInput input, PosLabelSettings settings, PosLabelContext ctx, DateTime today)
    {
        LabelProduct p = input.Product;
        LabelFields f = settings.Fields;
        string name = p.LabelName?.Trim() ?? "";
        string? unit = null;
        string? category = null;
        string? storage = null;
        string? price = null;
        string? expiry = null;
        string? packed = null;
        string? supplier = null;
        string? barcode = null;
        string? qr = null;
        bool strike = false;
        string? comparePrice = null;
        string? promoText = null;
        string? priceUnit = null;
        string? unitPrice = null;
        string? storeName = null;

        if (f.Unit && ctx.UnitLabel is not null)
        {
            string? u = p.UnitName?.Trim();
            // A non-blank unit name beats the lookup, but the unit stays null whenever no lookup
            // is supplied.
            unit = u is { Length: > 0 } ? u : ctx.UnitLabel(p.Unit);
        }
        if (f.Category && ctx.CategoryLabel is { } catLookup && p.Category is { } cat)
        {
            category = NullIfEmpty(catLookup(cat));
        }
        if (f.Storage && ctx.StorageLabel is { } stLookup && p.StorageCondition is { } sc)
        {
            storage = NullIfEmpty(stLookup(sc));
        }
        if (f.Price)
        {
            ShelfPrice? sp = input.ShelfPrice;
            // Only a row that is not catalog-linked and has no resolved price falls back to the
            // last cost. Without any shelf price, the row's own price comes first, then the last
            // cost.
            double? p2 = sp is not null
                ? (sp.Source == ShelfPriceSource.None && !p.CatalogLinked ? input.LastCost : sp.Price)
                : (p.Price ?? input.LastCost);
            if (p2 is { } pp && double.IsFinite(pp))
            {
                price = LabelMoney.Format(pp, ctx.CurrencySymbol);
                if (sp is not null && sp.Source == ShelfPriceSource.Override)
                {
                    strike = true;
                }
                PriceTagStyle st = settings.PriceTag;
                PriceTagCatalogFacts? ex = input.Catalog;
                if (st.Promo)
                {
                    // The compare-at price prints only when it exceeds the printed price by more
                    // than 0.004. With a price of 9.99, a compare-at of 9.99 is dropped and 12.50
                    // is shown.
                    if (ex?.CompareAtPrice is { } cmp && double.IsFinite(cmp) && cmp > pp + 0.004)
                    {
                        comparePrice = LabelMoney.Format(cmp, ctx.CurrencySymbol);
                    }
                    string promo = st.PromoText.Trim();
                    if (promo.Length > 0)
                    {
                        promoText = promo;
                    }
                }
                if (st.UnitPrice && ctx.Words is { } w)
                {
                    // Per-1000 weight facts, or a "kg" unit with no weight facts, give per-kg. A
                    // "kg" row whose facts say per 100 gets per-100 g instead.
                    if (ex is { SoldByWeightPer: 1000 } || (ex?.SoldByWeightPer is null && p.Unit == "kg"))
                    {
                        priceUnit = w.PerKg;
                    }
                    else if (ex is { SoldByWeightPer: 100 })
                    {
                        priceUnit = w.Per100g;
                    }
                    else if (p.Unit == "l")
                    {
                        priceUnit = w.PerL;
                    }
                    else if (ex?.NetGrams is { } ng && ng > 0)
                    {
                        // Computed only when no weight or litre unit applies. For example, 2.49
                        // for 250 g gives 2.49 / 250 × 1000 = 9.96 per kg.
                        unitPrice = LabelMoney.Format(pp / ng * 1000, ctx.CurrencySymbol) + " " + w.PerKg;
                    }
                    else if (ex?.NetMl is { } nm && nm > 0)
                    {
                        // For example, 1.80 for 500 ml gives 3.60 per litre.
                        unitPrice = LabelMoney.Format(pp / nm * 1000, ctx.CurrencySymbol) + " " + w.PerL;
                    }
                }
            }
        }
        // The store name is set regardless of whether the price field is enabled.
        string store = settings.PriceTag.StoreName.Trim();
        if (store.Length > 0)
        {
            storeName = store;
        }
        // Tracked rows print no expiry. Shelf life must be positive; 5 days from today prints
        // today + 5.
        if (f.Expiry && !input.Tracked && p.ShelfLifeDays is { } sl && sl > 0)
        {
            expiry = FormatDate(today.AddDays(sl), ctx.Locale);
        }
        if (f.PackedDate)
        {
            packed = FormatDate(today, ctx.Locale);
        }
        if (f.Supplier && p.PreferredSupplierId is { } supId && ctx.SupplierName is not null)
        {
            supplier = NullIfEmpty(ctx.SupplierName(supId));
        }

        // The first stored barcode wins. The row id is used only when the row has none, the
        // setting is on and this print does not suppress it.
        string? barcodeCode = p.Barcodes.FirstOrDefault();
        if (barcodeCode is null && settings.AutoInternalBarcode && !input.NoInternalBarcode)
        {
            barcodeCode = InternalBarcodeValue(p);
        }
        if (f.Barcode && barcodeCode is not null)
        {
            barcode = barcodeCode;
        }
        if (f.Qr)
        {
            // The QR code always gets a value: the barcode code if any, else the row id, whatever
            // the auto-barcode setting.
            qr = barcodeCode ?? p.Id;
        }

        return new LabelData(
            name.Length > 0 ? name : p.DisplayName(ctx.Locale),
            price,
            strike,
            unit,
            category,
            storage,
            expiry,
            packed,
            supplier,
            barcode,
            qr,
            comparePrice,
            promoText,
            priceUnit,
            unitPrice,
            storeName);
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>What a tag prints for an item — the shelf price when one exists, else the row's
    /// own price, else the last cost.</summary>
    public static double? TagPrice(LabelProduct p, ShelfPrice? sp, double? lastCost = null) =>
        sp?.Price ?? p.Price ?? lastCost;

    /// <summary>The distinct products of one scanned ticket, in scan order: each line's code picks
    /// its non-archived row, and a distinct SKU code on the line lays the SKU row over it (the SKU's
    /// own values win, the rest come from the code's row). A product already listed is skipped.</summary>
    public static IReadOnlyList<LabelProduct> TicketProducts(
        IEnumerable<(string Code, string? SkuCode)> lines,
        IEnumerable<LabelProduct> products)
    {
        Dictionary<string, LabelProduct> byKey = new(StringComparer.Ordinal);
        foreach (LabelProduct p in products)
        {
            if (!p.Archived)
            {
                // Archived rows are left out. With duplicate ids, the later row wins.
                byKey[p.Id] = p;
            }
        }
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<LabelProduct> ordered = new();
        foreach ((string code, string? sku) in lines)
        {
            // An unknown code leaves the parent null, so a found SKU is listed on its own.
            byKey.TryGetValue(code, out LabelProduct? own);
            string? trimmed = sku?.Trim();
            LabelProduct? merged = own;
            // A SKU code equal to the line code, or one not found, keeps the code's row as is.
            if (!string.IsNullOrEmpty(trimmed) && trimmed != code && byKey.TryGetValue(trimmed, out LabelProduct? sk))
            {
                merged = Merge(own, sk);
            }
            // Duplicates are decided by the merged row's id, which is the SKU's id, and the first
            // occurrence keeps its place.
            if (merged is not null && seen.Add(merged.Id))
            {
                ordered.Add(merged);
            }
        }
        return ordered;
    }

    /// <summary>
    /// Fields not listed here, such as Id, Price, Unit and Barcodes, always come from the SKU row.
    /// </summary>
    private static LabelProduct Merge(LabelProduct? parent, LabelProduct sku) =>
        parent is null ? sku : sku with
        {
            Kind = sku.Kind ?? parent.Kind,
            Name = sku.Name.Length > 0 ? sku.Name : parent.Name,
            NameTranslations = sku.NameTranslations ?? parent.NameTranslations,
            LabelName = sku.LabelName ?? parent.LabelName,
            UnitName = sku.UnitName ?? parent.UnitName,
            Category = sku.Category ?? parent.Category,
            StorageCondition = sku.StorageCondition ?? parent.StorageCondition,
            ShelfLifeDays = sku.ShelfLifeDays ?? parent.ShelfLifeDays,
            ShelfLife = sku.ShelfLife ?? parent.ShelfLife,
            PreferredSupplierId = sku.PreferredSupplierId ?? parent.PreferredSupplierId,
            MenuItemId = sku.MenuItemId ?? parent.MenuItemId
        };
}
