namespace Garvora.Pos.Service.LabelPrint;

/// <summary>What a label's Edit-price affordance needs to know about where that label's bucket price came from and what a reprice write would do
/// to the local copy — the single pure answer the terminal takes from <c>scanBucketPrice()</c>, <c>composeTagValues()</c> and <c>priceOverlayOpen()</c>
/// in display.js, and the POS port must not re-derive.</summary>
/// <param name="Source">Which layer supplied the bucket price.</param>
/// <param name="Price">The bucket price in the scan runtime's own view (cart unit where the tag is unit-free, the SOLD variant's bucket where the tagged
/// item carries a variants list); <c>null</c> when the layer stack found no price at all.</param>
/// <param name="CatalogPrice">The origin-revealing catalog target: the same tagged item's salon sell override when one exists, else the Product base
/// catalog price. The reprice sheet seeds its amount field from this alone; it is <c>null</c> only when the product has no catalog price either.</param>
/// <param name="StaleLocalPrice">The local copy's price that a reprice write would replace.</param>
public sealed record ShelfPrice(ShelfPriceSource Source, double? Price = null, double? CatalogPrice = null, double? StaleLocalPrice = null);
