using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Pos.Data;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Controller;

/// <summary>
/// Production adapter: the concrete menu repository behind
/// IPosMenuSource.
/// </summary>
public sealed class MenuRepositorySource : IPosMenuSource
{
    /// <summary>
    /// This adapter only delegates. Caching, staleness and null results all come from the wrapped
    /// repository, and the adapter keeps no state of its own.
    /// </summary>
    private readonly MenuRepository _repo;
    public MenuRepositorySource(MenuRepository repo) => _repo = repo;

    public CachedMenu PeekMenu(string domainPrefix, string locale) => _repo.PeekMenu(domainPrefix, locale);

    public Task<CdnMenu?> FetchMenuOrNullAsync(string domainPrefix, string locale,
        CancellationToken ct = default) => _repo.FetchMenuOrNullAsync(domainPrefix, locale, ct);
}

/// <summary>
/// Production adapter: wraps the existing ProductsRepository (inventory
/// index) with the narrow catalog interface.
/// </summary>
public sealed class ProductsRepositorySource : IPosProductsSource
{
    private readonly ProductsRepository _repo;
    public ProductsRepositorySource(ProductsRepository repo) => _repo = repo;

    public Task<InventoryIndex> InventoryIndexAsync(CancellationToken ct = default)
        => _repo.InventoryIndexAsync(ct);

    /// <summary>
    /// The age limit reaches the repository unchanged, so this adapter never decides for itself
    /// whether the index is stale.
    /// </summary>
    public Task<InventoryIndex> RefreshIfOlderThanAsync(TimeSpan maxAge,
        CancellationToken ct = default) => _repo.RefreshIfOlderThanAsync(maxAge, ct);
}

/// <summary>
/// Production adapter: wraps the existing PosViewSettingsRepository.
/// <c>PeekAsync</c> reads the current settings; <c>FetchAsync</c> re-reads
/// them.
/// </summary>
public sealed class ViewSettingsRepositorySource : IPosViewSettingsSource
{
    private readonly PosViewSettingsRepository _repo;
    public ViewSettingsRepositorySource(PosViewSettingsRepository repo) => _repo = repo;

    /// <summary>
    /// The location id is passed through as given to both reads, so an empty or unknown id is
    /// handled by the repository alone.
    /// </summary>
    public Task<PosViewSettings> PeekAsync(string locationId, CancellationToken ct = default)
        => _repo.PeekAsync(locationId, ct);

    public Task<PosViewSettings> FetchAsync(string locationId, CancellationToken ct = default)
        => _repo.FetchAsync(locationId, ct);
}
