using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>
/// THE client-side canonical status palette: one place for the raw wire-status sets
/// filters and gates test against. The wire canon is the server's status table;
/// ports must agree with it, not each invent subsets.
/// </summary>
public static class OrderStatuses
{
    // -- canonical wire constants --------------------------------------

    /// <summary>Guest placed; venue has not accepted yet (shown as awaiting on the guest page).</summary>
    public const string GuestPlaced = "placed";
    /// <summary>
    /// Same wire word the cashier and courier tails list literally.
    /// </summary>
    public const string KitchenReady = "ready";

    /// <summary>Courier turned back; package still with them while a manager
    /// decides. An unresolved return must not vanish from dispatch.</summary>
    public const string Returning = "returning";

    // -- open/closed sets ----------------------------------------------

    /// <summary>Open base: new|pending|in_progress. An ACCEPTED (in_progress) order is a
    /// plain kitchen ticket like any other.</summary>
    public static readonly IReadOnlyList<string> OpenBase = ["new", "pending", "in_progress"];

    // guestBeforeAcceptance flavors: when a venue's guests order straight to the
    // kitchen, "placed" joins every staff set (callers pass the toggle).

    /// <summary>Not started (filters): new|pending.</summary>
    public static readonly IReadOnlyList<string> UnstartedBase = ["new", "pending"];

    /// <summary>Cashier open statuses minus 'placed' — the fixed tail.</summary>
    public static readonly IReadOnlyList<string> CashierTail = ["ready"];

    /// <summary>Courier active statuses minus 'placed' — the fixed tail.</summary>
    public static readonly IReadOnlyList<string> CourierTail = ["ready", "awaiting_pickup", "delivering", "returning"];

    /// <summary>Route/batch pickers' actionable ready band.</summary>
    public static readonly IReadOnlySet<string> CourierReady = new HashSet<string> { "ready", "awaiting_pickup" };

    /// <summary>Closed statuses, including superseded (merged) rows.</summary>
    public static readonly IReadOnlySet<string> Closed =
        new HashSet<string> { "completed", "paid", "cancelled", "rejected", "superseded" };

    /// <summary>Chip-filter cycle order — fixed.</summary>
    public static readonly IReadOnlyList<string> FilterOrder =
        ["new", "in_progress", "ready", "awaiting_pickup", "delivering", "delivered", "pending", "completed", "cancelled", "paid"];

    // -- gates ---------------------------------------------------------

    private static HashSet<string> WithPlaced(IEnumerable<string> b, bool guestBefore)
    {
        // A fresh set on every call, so adding "placed" never changes the shared base lists.
        var s = new HashSet<string>(b);
        // Only venues whose guests order straight to the kitchen count "placed" as a staff status.
        if (guestBefore) s.Add(GuestPlaced);
        return s;
    }

    /// <summary>Open order statuses: staff start gate and open-ticket classification
    /// (with guest-before-acceptance on: placed | new | pending | in_progress).</summary>
    public static IReadOnlySet<string> OpenOrderStatuses(bool guestBefore) => WithPlaced(OpenBase, guestBefore);

    /// <summary>Cashier open statuses: + ready (served-but-unpaid stays queued for the cashier).</summary>
    public static IReadOnlySet<string> CashierOpenStatuses(bool guestBefore) => WithPlaced(OpenBase.Concat(CashierTail), guestBefore);

    /// <summary>Not started (with guest-before-acceptance on: placed | pending | new).</summary>
    public static IReadOnlySet<string> UnstartedOrderStatuses(bool guestBefore) => WithPlaced(UnstartedBase, guestBefore);

    /// <summary>Courier preparing statuses: staff still need to act — the open order statuses.</summary>
    public static IReadOnlySet<string> CourierPreparingStatuses(bool guestBefore) => OpenOrderStatuses(guestBefore);

    /// <summary>Courier active statuses: the open base plus ready, awaiting pickup, delivering and returning.</summary>
    public static IReadOnlySet<string> CourierActiveStatuses(bool guestBefore) => WithPlaced(OpenBase.Concat(CourierTail), guestBefore);

    /// <summary>isOpenOrderStatus: a missing status counts as open.</summary>
    public static bool IsOpenOrderStatus(string? status, bool guestBefore) =>
        string.IsNullOrEmpty(status) || OpenOrderStatuses(guestBefore).Contains(status);

    /// <summary>isCashierOpenOrderStatus: IsOpenOrderStatus ∪ { ready } ∪ { placed? }.</summary>
    public static bool IsCashierOpenOrderStatus(string? status, bool guestBefore) =>
        string.IsNullOrEmpty(status) || CashierOpenStatuses(guestBefore).Contains(status);

    /// <summary>isUnstartedOrderStatus</summary>
    public static bool IsUnstartedOrderStatus(string? status, bool guestBefore) =>
        string.IsNullOrEmpty(status) || UnstartedOrderStatuses(guestBefore).Contains(status);

    /// <summary>
    /// The status a staff client displays and writes for <paramref name="status"/>. Guest
    /// <see cref="GuestPlaced"/> is a guest-facing word that only exists because venue-side
    /// workflow has not happened yet — semantically "new"; a missing status is "new" too.
    /// </summary>
    public static string Normalize(string? status) =>
        status == GuestPlaced ? "new" : string.IsNullOrEmpty(status) ? "new" : status;

    /// <summary>True when a guest-placed order is still waiting on explicit staff acceptance.</summary>
    public static bool IsAwaitingAcceptance(string? status, bool guestBefore) =>
        status == GuestPlaced && !guestBefore;

    /// <summary>Closed order status per <see cref="Closed"/>.</summary>
    public static bool IsClosed(string? status) => status != null && Closed.Contains(status);

    /// <summary>
    /// The guest-orders-before-acceptance flag of the venue <paramref name="locationId"/>.
    /// The flag is per venue, so each row resolves under ITS venue's rule, not the
    /// current screen's. Unknown venue → false.
    /// </summary>
    public static bool GuestOrdersBeforeAcceptanceFor(IReadOnlyList<LocationInfo> locations, string locationId) =>
        locations.FirstOrDefault(l => l.Id == locationId)?.GuestOrdersBeforeAcceptance ?? false;

    /// <summary>
    /// The overview's central rule: a guest "placed" order waits for explicit staff
    /// acceptance, so the orders list hides it until a staff member accepts it. Applied
    /// to orders arriving from every sync/load path. Per venue, not per screen: each
    /// order's own <c>locationId</c> picks the flag.
    /// </summary>
    public static IReadOnlyList<OrderSummary> WithoutAwaitingAcceptance(this IEnumerable<OrderSummary> orders, IReadOnlyList<LocationInfo> locations) =>
        orders.Where(o => !IsAwaitingAcceptance(o.Status, GuestOrdersBeforeAcceptanceFor(locations, o.LocationId))).ToList();
}
