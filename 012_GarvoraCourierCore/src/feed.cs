using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>Полный снимок ленты: заказы и локации.</summary>
public sealed record CourierData(
    IReadOnlyList<CourierOrder> Orders,
    IReadOnlyDictionary<string, LocationInfo> Locations,
    bool Authoritative = true,
    IReadOnlySet<string>? UnresolvedOrderIds = null,
    IReadOnlySet<string>? DeferredHistoryIds = null)
{
    /// <summary>
    /// Shared by every instance and never added to, so null id sets read as empty.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptySet = new HashSet<string>();

    public IReadOnlySet<string> Unresolved => UnresolvedOrderIds ?? EmptySet;

    public IReadOnlySet<string> DeferredHistory => DeferredHistoryIds ?? EmptySet;

    /// <summary>История, не покрытая текущим снимком.</summary>
    public int DeferredCount => DeferredHistory.Count;

    /// <summary>Неразрешённые и отложенные заказы вместе.</summary>
    public IReadOnlySet<string> UnconfirmedOrderIds
    {
        get
        {
            // Built as a new set on each read, so callers get a copy; an id present in both sets
            // counts once.
            var union = new HashSet<string>(Unresolved);
            union.UnionWith(DeferredHistory);
            return union;
        }
    }
}

/// <summary>
///     Outcome of the history-policy step: the orders to resolve now and the history deferred for later.
/// </summary>
public sealed record FeedSelection(
    IReadOnlyList<CachedOrderRef> Candidates,
    IReadOnlyList<CachedOrderRef> DeferredHistory);
