namespace Garvora.Pos.Scan;

/// <summary>
/// Диспатч сканера: чистая функция «код → что класть в заказ».
/// Не производит эффектов — только решает. Эффекты (звук, тост, добавление
/// в черновик) — снаружи.
/// </summary>
public static class ScanDispatch
{
    /// <summary>
    /// Branch order decides the result: a locked ticket beats everything, then excise stamp, then
    /// marking code, then weighed EAN-13, then plain barcode. Each branch returns, so a code
    /// matching an earlier test never reaches a later one.
    /// </summary>
    public static ScanOutcome Dispatch(string code, InventoryIndex index, ScanGates gates)
    {
        if (gates.TicketLocked)
        {
            return new ScanOutcome.Ignored();
        }

        // ЕГАИС-марка на РУ-локации, ЕГАИС в чеке включено
        if (gates.IsRuLocation && gates.RuEgaisInReceipt
            && !RuMarking.LooksLikeMarkingCode(code)
            && Orders.RuSale.RuFsmMark.Parse(code) is not null)
        {
            // Reached only when the code is not a marking code, so a code matching both shapes
            // goes to the marking branch. The trimmed code is carried.
            return new ScanOutcome.EgaisMarkScanned(code.Trim());
        }

        if (gates.IsRuLocation && RuMarking.LooksLikeMarkingCode(code))
        {
            // Код маркировки товара: единица несёт КМ.
            var parsed = RuMarking.ParseRuMarkingCode(code);
            ScanProduct? preferProduct = null;
            if (parsed?.Gtin is { } gtin)
            {
                // Each GTIN form is tried in the order the candidates come; the first barcode hit
                // wins.
                foreach (var candidateGtin in RuMarking.GtinLookupCandidates(gtin))
                {
                    if (index.ByBarcode.GetValueOrDefault(candidateGtin) is { } p)
                    {
                        preferProduct = p;
                        break;
                    }
                }
            }
            // A non-dish hit, an unparsed code or an item missing from the menu all fall through
            // to NotFound.
            if (preferProduct is { Kind: "dish" } product && parsed is not null)
            {
                var sku = BarcodeIndex.CatalogRefOf(product);
                var ruFlags = index.SkuRuFlags(sku.ItemId, sku.VariantId);
                var availability = gates.Availability(sku.ItemId);
                if (availability != MenuAvailability.NotInMenu)
                {
                    // The order of these refusals decides which reason the cashier sees when
                    // several apply.
                    if (gates.IsRetail && ruFlags.IsAlcohol && gates.AlcoholCurfewActive)
                    {
                        return new ScanOutcome.Refused(product, RefuseReason.AlcoholCurfew);
                    }
                    if (sku.VariantId is not null && ruFlags.IsAlcohol)
                    {
                        return new ScanOutcome.Refused(product, RefuseReason.AlcoholSkuRu);
                    }
                    if (ruFlags.RequiresEgaisFixation)
                    {
                        // Only the reason depends on whether EGAIS is on in the receipt; the line
                        // is refused either way.
                        return new ScanOutcome.Refused(
                            product,
                            gates.RuEgaisInReceipt ? RefuseReason.EgaisNotReadable : RefuseReason.EgaisFixationRu);
                    }
                    if (ruFlags.RequiresCzMark && !gates.RuCzInReceipt)
                    {
                        return new ScanOutcome.Refused(product, RefuseReason.MarkingRu);
                    }
                    // Весовой товар с КМ: код без веса.
                    if (ruFlags.RequiresCzMark && product.SoldByWeight == true)
                    {
                        return new ScanOutcome.Refused(product, RefuseReason.MarkingWeighedRu);
                    }
                    // Availability is checked last, so a restricted item reports its restriction
                    // even while it is stop-listed.
                    return availability == MenuAvailability.Available
                        ? new ScanOutcome.AddMarkedLine(product, code, parsed, sku)
                        : new ScanOutcome.Refused(product, RefuseReason.Unavailable);
                }
            }
            return new ScanOutcome.NotFound(code);
        }

        if (WeightBarcode.IsWeightedEan13(code))
        {
            var weighed = WeightBarcode.Decode(code);
            if (weighed is null)
            {
                return new ScanOutcome.InvalidBarcode(code, InvalidReason.Undecodable);
            }
            // A label with zero grams is refused instead of adding an empty line.
            if (weighed.Grams == 0)
            {
                return new ScanOutcome.InvalidBarcode(code, InvalidReason.ZeroWeight);
            }
            var targetDish = index.ByPlu.GetValueOrDefault(weighed.Plu);
            if (targetDish is { Kind: "dish", SoldByWeight: true })
            {
                // The RU checks run only for menu items. An item not in the menu falls to the
                // switch below and becomes NotFound.
                if (gates.IsRuLocation && gates.Availability(targetDish.Id) != MenuAvailability.NotInMenu)
                {
                    var wSku = BarcodeIndex.CatalogRefOf(targetDish);
                    var wFlags = index.SkuRuFlags(wSku.ItemId, wSku.VariantId);
                    if (wFlags.RequiresEgaisFixation)
                    {
                        return new ScanOutcome.Refused(targetDish, RefuseReason.EgaisFixationRu);
                    }
                    if (wFlags.RequiresCzMark)
                    {
                        return new ScanOutcome.Refused(
                            targetDish,
                            gates.RuCzInReceipt ? RefuseReason.YoungMarkingNotWired : RefuseReason.MarkingRu);
                    }
                }
                return gates.Availability(targetDish.Id) switch
                {
                    MenuAvailability.Available => new ScanOutcome.AddWeighedLine(
                        targetDish,
                        GramsToKg(weighed.Grams)),
                    MenuAvailability.Unavailable => new ScanOutcome.Refused(
                        targetDish,
                        RefuseReason.Unavailable),
                    _ => new ScanOutcome.NotFound(code),
                };
            }
            return new ScanOutcome.NotFound(code);
        }

        var barcodeProduct = index.ByBarcode.GetValueOrDefault(code);
        if (barcodeProduct?.Kind == "dish")
        {
            var sku = BarcodeIndex.CatalogRefOf(barcodeProduct);
            // На РУ-локации флаги берём из индекса. На иных локациях —
            // флаги пусты.
            var ruFlags = gates.IsRuLocation
                ? index.SkuRuFlags(sku.ItemId, sku.VariantId)
                : new Orders.RuSale.RuSkuFlags(false, false, false, false);
            var inMenu = gates.Availability(sku.ItemId) != MenuAvailability.NotInMenu;
            // РУ алкоголь с фиксацией в ЕГАИС
            if (gates.IsRuLocation
                && sku.VariantId is null
                && ruFlags.RequiresEgaisFixation)
            {
                if (inMenu && gates.RuEgaisInReceipt)
                {
                    if (gates.IsRetail && gates.AlcoholCurfewActive)
                    {
                        return new ScanOutcome.Refused(barcodeProduct, RefuseReason.AlcoholCurfew);
                    }
                    return gates.Availability(sku.ItemId) == MenuAvailability.Available
                        ? new ScanOutcome.AddEgaisLine(barcodeProduct, sku)
                        : new ScanOutcome.Refused(barcodeProduct, RefuseReason.Unavailable);
                }
                return inMenu
                    ? new ScanOutcome.Refused(barcodeProduct, RefuseReason.EgaisFixationRu)
                    : new ScanOutcome.NotFound(code);
            }
            // РУ маркировка Честный ЗНАК
            if (gates.IsRuLocation && ruFlags.RequiresCzMark
                && !(sku.VariantId is not null && ruFlags.IsAlcohol))
            {
                return !inMenu
                    ? new ScanOutcome.NotFound(code)
                    : gates.RuCzInReceipt
                        ? new ScanOutcome.MarkingRequired(barcodeProduct)
                        : new ScanOutcome.Refused(barcodeProduct, RefuseReason.MarkingRu);
            }
            // Штучный код, требующий сканирования КМ
            if (gates.IsRuLocation && ruFlags.RequiresMarking)
            {
                return inMenu
                    ? new ScanOutcome.MarkingRequired(barcodeProduct)
                    : new ScanOutcome.NotFound(code);
            }
            if (inMenu && gates.IsRetail && ruFlags.IsAlcohol && gates.AlcoholCurfewActive)
            {
                return new ScanOutcome.Refused(barcodeProduct, RefuseReason.AlcoholCurfew);
            }
            // РУ алкогольная вариация SKU
            if (gates.IsRuLocation && sku.VariantId is not null && ruFlags.IsAlcohol)
            {
                return inMenu
                    ? new ScanOutcome.Refused(barcodeProduct, RefuseReason.AlcoholSkuRu)
                    : new ScanOutcome.NotFound(code);
            }
            return gates.Availability(sku.ItemId) switch
            {
                MenuAvailability.Available => new ScanOutcome.AddOrMergeLine(barcodeProduct, sku),
                MenuAvailability.Unavailable => new ScanOutcome.Refused(barcodeProduct, RefuseReason.Unavailable),
                _ => new ScanOutcome.NotFound(code),
            };
        }
        return new ScanOutcome.NotFound(code);
    }

    /// <summary>Граммы → килограммы с округлением до грамма.</summary>
    internal static double GramsToKg(int grams) =>
        Math.Floor(grams / 1000.0 * 1000.0 + 0.5) / 1000.0;
}
