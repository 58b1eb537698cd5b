/*
 * Decodes one scanned string into a ScanOutcome by walking a fixed ladder, and the first rung that
 * matches decides the result. A locked ticket ignores the scan; at RU locations a marking code is
 * resolved to a dish through its GTIN. Otherwise a weighted EAN-13 is decoded and matched by PLU,
 * and any other string is looked up as an exact barcode. Every path asks ScanGates for menu
 * availability, and NotInMenu always ends in NotFound. So gates built without a lookup report
 * every dish as unknown.
 */
using Garvora.Orders.Logic;
using Garvora.Orders.RuSale;

namespace Garvora.Pos.Scan;

/// <summary>Host scan-gate inputs: ticket lock, RU gates (alcohol/marking),
/// retail alcohol curfew, and the catalogue menu-availability lookup.</summary>
public sealed record ScanGates(
    bool TicketLocked = false, bool IsRuLocation = false, bool IsRetail = false,
    bool AlcoholCurfewActive = false,
    Func<string, MenuAvailability>? MenuAvailabilityOf = null)
{
    /// <summary>
    /// A missing lookup yields NotInMenu, which every dispatch path turns into NotFound rather than
    /// a refusal.
    /// </summary>
    public MenuAvailability Availability(string productId) =>
        MenuAvailabilityOf?.Invoke(productId) ?? MenuAvailability.NotInMenu;
}

/// <summary>Scan precedence ladder (pure). Shop canScanAdd +
/// canSelectVariant RU-alcohol arm + Tables cart scan add path.</summary>
public static class ScanDispatch
{
    /// <summary>Decodes a scanned string into its outcome. Precedence: ticket lock → RU marking code
    /// (`RuMarking.LooksLikeMarkingCode`) → 13-digit weight barcode → index barcode
    /// → NotFound.</summary>
    public static ScanOutcome Dispatch(string code, InventoryIndex index, ScanGates gates)
    {
        // Checked before any decoding, so a closed ticket never reaches catalogue lookups.
        if (gates.TicketLocked)
            return new ScanOutcome.Ignored();

        // Marking codes are only recognised at RU locations; elsewhere the same string falls
        // through to the weight and barcode rungs.
        if (gates.IsRuLocation && RuMarking.LooksLikeMarkingCode(code))
        {
            var parsed = RuMarking.ParseRuMarkingCode(code);
            ScanProduct? hit = null;
            // Each GTIN candidate is tried in order and the first one present in ByBarcode wins; a
            // code that fails to parse, or has no GTIN, leaves hit null.
            var gtin = parsed?.Gtin;
            if (gtin != null)
                foreach (var candidate in RuMarking.GtinLookupCandidates(gtin))
                    if ((hit = index.ByBarcode.GetValueOrDefault(candidate)) != null) break;
            // Only products of kind "dish" can be sold; any other kind is reported as NotFound.
            var dish = hit?.Kind == "dish" ? hit : null;
            if (dish is not null && parsed is not null)
            {
                var catRef = BarcodeIndex.CatalogRefOf(dish);
                var flags = index.SkuRuFlags(catRef.ItemId, catRef.VariantId);
                var availability = gates.Availability(catRef.ItemId);
                if (availability != MenuAvailability.NotInMenu)
                {
                    // The curfew applies only to retail locations and is checked before every
                    // other RU rule.
                    if (gates.IsRetail && flags.IsAlcohol && gates.AlcoholCurfewActive)
                        return new ScanOutcome.Refused(dish, RefuseReason.AlcoholCurfew);

                    // Only alcohol variants are refused here; an alcohol item with no variant goes
                    // on to the EGAIS and CZ checks.
                    if (catRef.VariantId is not null && flags.IsAlcohol)
                        return new ScanOutcome.Refused(dish, RefuseReason.AlcoholSkuRu);
                    if (flags.RequiresEgaisFixation)
                        return new ScanOutcome.Refused(dish, RefuseReason.EgaisFixationRu);
                    if (flags.RequiresCzMark)
                        return new ScanOutcome.Refused(dish, RefuseReason.MarkingRu);
                    if (availability != MenuAvailability.Available)
                        return new ScanOutcome.Refused(dish, RefuseReason.Unavailable);
                    // Carries both the raw scanned string and its parsed form, so the line can
                    // keep the unit's marking code.
                    return new ScanOutcome.AddMarkedLine(dish, code, parsed, catRef);
                }
                return new ScanOutcome.NotFound(code);
            }
            return new ScanOutcome.NotFound(code);
        }

        if (WeightBarcode.IsWeightedEan13(code))
        {
            var decoded = WeightBarcode.Decode(code);
            // A label that looks like a weighted EAN-13 but cannot be decoded is reported as
            // invalid rather than unknown.
            if (decoded is null) return new ScanOutcome.InvalidBarcode(code, InvalidReason.Undecodable);
            // Zero grams is rejected before any PLU lookup, so a weightless label never matches a
            // product.
            if (decoded.Grams == 0) return new ScanOutcome.InvalidBarcode(code, InvalidReason.ZeroWeight);

            var byPlu = index.ByPlu.GetValueOrDefault(decoded.Plu);
            // SoldByWeight is nullable, and null counts as not sold by weight, giving NotFound.
            if (byPlu is not null && byPlu.Kind == "dish" && byPlu.SoldByWeight == true)
            {
                // Only the EGAIS and CZ flags are checked on this path, and only for products in
                // the menu; the curfew and alcohol-variant checks of the marking path do not run
                // for weighed items.
                if (gates.IsRuLocation && gates.Availability(byPlu.Id) != MenuAvailability.NotInMenu)
                {
                    var catRef = BarcodeIndex.CatalogRefOf(byPlu);
                    var flags = index.SkuRuFlags(catRef.ItemId, catRef.VariantId);
                    if (flags.RequiresEgaisFixation) return new ScanOutcome.Refused(byPlu, RefuseReason.EgaisFixationRu);
                    if (flags.RequiresCzMark) return new ScanOutcome.Refused(byPlu, RefuseReason.MarkingRu);
                }
                // Example: 1234 g of an available dish becomes AddWeighedLine with 1.234 kg.
                return gates.Availability(byPlu.Id) switch
                {
                    MenuAvailability.Available => new ScanOutcome.AddWeighedLine(byPlu, GramsToKg(decoded.Grams)),
                    MenuAvailability.Unavailable => new ScanOutcome.Refused(byPlu, RefuseReason.Unavailable),
                    _ => new ScanOutcome.NotFound(code)
                };
            }
            return new ScanOutcome.NotFound(code);
        }

        // Exact match only; GTIN candidates are used only on the marking-code rung.
        var product = index.ByBarcode.GetValueOrDefault(code);
        if (product?.Kind == "dish")
        {
            var catRef = BarcodeIndex.CatalogRefOf(product);
            // Outside RU all flags are false, so only the availability switch in the final else
            // applies.
            var flags = gates.IsRuLocation
                ? index.SkuRuFlags(catRef.ItemId, catRef.VariantId)
                : new RuSkuFlags(false, false, false, false);
            // True for Unavailable as well as Available, so a stop-listed RU item is still refused
            // for its regulatory reason.
            var available = gates.Availability(catRef.ItemId) != MenuAvailability.NotInMenu;
            // The branches are exclusive and their order matters: an alcohol variant that also
            // needs a CZ mark skips the CZ branch and then reaches MarkingRequired or
            // AlcoholSkuRu. A matching branch whose dish is not in the menu ends at NotFound
            // below.
            if (gates.IsRuLocation && catRef.VariantId is null && flags.RequiresEgaisFixation)
            {
                // a bare EGAIS dish has no variant to decide on: fixation alcohol stays refused at the till
                if (available) return new ScanOutcome.Refused(product, RefuseReason.EgaisFixationRu);
            }
            else if (gates.IsRuLocation && flags.RequiresCzMark && (catRef.VariantId is null || !flags.IsAlcohol))
            {
                // a CZ mark without the alcohol flag refuses on every variant
                if (available) return new ScanOutcome.Refused(product, RefuseReason.MarkingRu);
            }
            else if (gates.IsRuLocation && flags.RequiresMarking)
            {
                // RU-only DataMatrix arm: the sale needs the unit's marking code scanned
                if (available) return new ScanOutcome.MarkingRequired(product);
            }
            else if (gates.IsRuLocation && catRef.VariantId is not null && flags.IsAlcohol)
            {
                // alcohol variants are never sold on a scan at this till
                if (available) return new ScanOutcome.Refused(product, RefuseReason.AlcoholSkuRu);
            }
            else
                return gates.Availability(catRef.ItemId) switch
                {
                    MenuAvailability.Available => new ScanOutcome.AddOrMergeLine(product, catRef),
                    MenuAvailability.Unavailable => new ScanOutcome.Refused(product, RefuseReason.Unavailable),
                    _ => new ScanOutcome.NotFound(code)
                };
        }
        return new ScanOutcome.NotFound(code);
    }

    /// <summary>grams÷1000, rounded half-up to 3 places.</summary>
    internal static double GramsToKg(int grams) => Math.Floor(grams / 1000.0 * 1000.0 + 0.5) / 1000.0;
}
