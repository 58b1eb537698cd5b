using Garvora.Pos.Scan;

namespace Garvora.Pos.Controller;

/// <summary>
/// The inventory truth the scan and coupon paths read, behind the seam the
/// products controller owns.
/// </summary>
public interface IPosProductsSource {
    /// <summary>The current inventory index, fetched on first read.</summary>
    Task<InventoryIndex> InventoryIndexAsync(CancellationToken ct = default);

    /// <summary>The index, refreshed first when it is older than <paramref name="maxAge"/>.</summary>
    Task<InventoryIndex> RefreshIfOlderThanAsync(TimeSpan maxAge, CancellationToken ct = default);
}
