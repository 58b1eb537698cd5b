using Garvora.Orders.Hall;
using Garvora.Pos.Data;

namespace Garvora.Pos.Controller;

/// <summary>Source of the cached catalog for the first paint of the POS controller, without
/// blocking on the network. <see cref="PeekMenu"/> is synchronous (disk/memory);
/// <see cref="FetchMenuOrNullAsync"/> refreshes under the stale-while-revalidate policy: a fresh
/// snapshot is persisted for the next start and returned; without network/publication the
/// expired snapshot remains available rather than turning a cached POS into a blank screen.</summary>
public interface IPosMenuSource {
    /// <summary>
    /// Synchronous and without network, so the first paint does not wait; null when nothing is
    /// cached for this prefix and locale.
    /// </summary>
    CachedMenu? PeekMenu(string domainPrefix, string locale);

    /// <summary>The live snapshot, or null when none can be obtained and the cache is empty.</summary>
    Task<CdnMenu?> FetchMenuOrNullAsync(
        string domainPrefix, string locale, CancellationToken ct = default);
}
