using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
///     Список секций order-main — данные уже выбраны, поэтому презентация отображает, а не решает.
/// </summary>
public sealed record CourierSections(
    IReadOnlyList<CourierOrder> MyActive,
    IReadOnlyList<CourierOrder> Ready,
    IReadOnlyList<CourierOrder> Preparing,
    IReadOnlyList<CourierOrder> DeliveredToday,
    bool FeedStale = false,
    IReadOnlySet<string>? StaleOrderIds = null,
    int MissingOrderCount = 0,
    int DeferredHistoryCount = 0)
{
    /// <summary>
    /// Shared instance with every list empty and no stale or missing flags, so its Notice reports
    /// empty with the NoOrders kind and no alert.
    /// </summary>
    public static readonly CourierSections Empty =
        new([], [], [], [], false, null, 0, 0);

    private static readonly IReadOnlySet<string> EmptySet = new HashSet<string>();

    /// <summary>
    /// A null set reads as empty so callers can count without a null check.
    /// </summary>
    public IReadOnlySet<string> StaleIds => StaleOrderIds ?? EmptySet;

    public int ActiveCount => MyActive.Count + Ready.Count + Preparing.Count;

    /// <summary>True when the snapshot is fully fresh — no stale and no missing orders.</summary>
    public bool FeedComplete =>
        !FeedStale && StaleIds.Count == 0 && MissingOrderCount == 0;

    /// <summary>
    /// Empty alone is not unavailable: with no orders and nothing stale or missing this stays false
    /// and the screen is simply empty.
    /// </summary>
    public bool FeedUnavailable =>
        ActiveCount == 0 && DeliveredToday.Count == 0 && (FeedStale || MissingOrderCount > 0);

    /// <summary>
    /// The single UX decision for this snapshot: which notice, if any, the heading shows.
    /// </summary>
    public FeedNotice Notice
    {
        get
        {
            var empty = ActiveCount == 0 && DeliveredToday.Count == 0;
            // Unlike the alert, the empty kind ignores per-order stale ids, so a feed with only
            // stale ids stays NoOrders here.
            var kind = FeedStale ? EmptyKind.FeedStale
                : MissingOrderCount > 0 ? EmptyKind.FeedUnavailable
                : EmptyKind.NoOrders;
            // Alert precedence is whole-feed stale, then per-order stale ids, then missing orders;
            // a stale feed hides the other two, e.g. FeedStale with 3 missing still gives Stale.
            var alert = FeedStale
                ? FeedAlert.Stale
                : StaleIds.Count > 0 ? FeedAlert.Partial
                : MissingOrderCount > 0 ? FeedAlert.Incomplete
                : (FeedAlert?)null;
            return new FeedNotice(
                Empty: empty,
                EmptyKind: kind,
                Alert: alert,
                AlertHintIncomplete: MissingOrderCount > 0,
                HistoryDeferred: DeferredHistoryCount,
                HistoryShown: DeliveredToday.Count > 0);
        }
    }
}

public sealed record FeedNotice(
    bool Empty,
    EmptyKind EmptyKind,
    FeedAlert? Alert,
    bool AlertHintIncomplete,
    int HistoryDeferred,
    bool HistoryShown)
{
    public bool HistoryPartial => HistoryDeferred > 0;

    /// <summary>
    /// History is standalone when some of it was deferred but none was delivered today, e.g. 2
    /// deferred and 0 delivered.
    /// </summary>
    public bool HistoryStandalone => HistoryPartial && !HistoryShown;
}
