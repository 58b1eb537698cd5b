using Garvora.Orders.Hall;

namespace Garvora.Pos.Data;

/// <summary>
/// Cached menu, if any. Returned by <see cref="MenuRepository.PeekMenu"/>;
/// <c>null</c> there means the cache holds no candidate of this pick.
///
/// <para>
/// <see cref="FetchedAtMs"/> is epoch ms (UTC) of the fetch that
/// populated this cell — <c>null</c> for a hit that came in via the
/// candidate-set fallback without a memo.
/// </para>
/// </summary>
public sealed record CachedMenu(CdnMenu Menu, long? FetchedAtMs);
