namespace Garvora.Business.Shop;

/// <summary>Shop screen state: location, domain, product tiles and cart lines; Total sums
/// the line totals.</summary>
public sealed record ShopUi
{
    public string LocationId { get; init; } = "";
    public string Domain { get; init; } = "";
    public IReadOnlyList<ShopItem> Tiles { get; init; } = Array.Empty<ShopItem>();
    public IReadOnlyList<CartLine> Lines { get; init; } = Array.Empty<CartLine>();
    public bool Submitting { get; init; }

    /// <summary>
    /// Recomputed on each read; an empty cart totals 0.
    /// </summary>
    public double Total => Lines.Sum(l => l.LineTotal);
}
