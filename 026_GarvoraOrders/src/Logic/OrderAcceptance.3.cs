using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>
/// One row's resolved line snapshots, stamped with whether they came from the
/// freshly fetched canonical order rather than the cached open-order copy.
///
/// Callers fall back to trusting the server's echoed item status ONLY when
/// <see cref="FromCanon"/> is true. When the cached open order is authoritative
/// and the named line still shows un-accepted after the accept write, the
/// server refused the item-level accept and the client must surface that
/// rather than report a known-unsaved state as "updated".
/// </summary>
/// <param name="LineIds">Accept-eligible line ids (empty when none resolved).</param>
/// <param name="FromCanon">True when the lines came from the canonical order fetch.</param>
/// <param name="Failure">The exception when the canonical fetch threw, or <c>null</c>
/// when the resolution is coherent. Carried typed — never swallowed — so the caller
/// can surface the refresh failure; <c>null</c> on the open-order-cache path, where
/// no fetch ran.</param>
public sealed record AcceptLines(IReadOnlyList<string> LineIds, bool FromCanon, Exception? Failure);

/// <summary>
/// The order-wide "Accept All" resolution: the same rule as the per-item status
/// menu (item N of order O is flipped by order O only), pure so the
/// accept set is unit-testable without HTTP.
/// </summary>
public static class OrderAcceptance
{
    /// <summary>
    /// A row's effective workflowStatus, with the legacy fallback used until the
    /// server persisted the field — completed⇒served, locked⇒accepted, else new.
    /// Only treats truthy flags as set (server rows may carry the legacy nullable booleans).
    /// </summary>
    public static string EffectiveWorkflowStatus(this OrderItem item) =>
        item.WorkflowStatus
            ?? (item.Completed == true
                ? "served"
                : (item.Locked == true ? "accepted" : "new"));

    /// <summary>Accept-eligible = un-accepted AND has a line id to address by.</summary>
    public static IReadOnlyList<string> LineIdsToAccept(IEnumerable<OrderItem> items) =>
        items
            .Where(i => i.EffectiveWorkflowStatus() == "new" && !string.IsNullOrWhiteSpace(i.LineId))
            .Select(i => i.LineId!)
            .ToList();

    /// <summary>
    /// Resolve Accept All's line ids: the open order only when it is the row,
    /// else the freshly fetched canonical — stamped with whether the fetch
    /// produced them (<see cref="AcceptLines.FromCanon"/>). Accept All
    /// accepts every un-accepted line regardless of served state, so the FULL
    /// canonical set is right. A failed canonical fetch yields no lines with the
    /// error CARRIED (never swallowed), so the caller can surface the refresh failure.
    /// </summary>
    public static async Task<AcceptLines> ResolveAcceptLineIdsAsync(
        string orderId,
        OrderFile? openOrder,
        Func<Task<OrderFile>> fetchCanon)
    {
        // The cached open order is used only when its id matches, compared case-insensitively; any
        // other row needs the canonical fetch so lines of one order are never accepted under
        // another.
        if (openOrder is not null &&
            string.Equals(openOrder.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
        {
            // FromCanon false tells the caller not to trust the server's echoed item status when a
            // line still reads un-accepted after the write.
            return new AcceptLines(LineIdsToAccept(openOrder.Items), FromCanon: false, null);
        }

        // The fetch is the only step here that can fail; its failure is carried in the result
        // rather than rethrown.
        try
        {
            // ConfigureAwait(false) keeps the continuation off any captured UI context, since this
            // method touches no UI state.
            var fresh = await fetchCanon().ConfigureAwait(false);
            // The full canonical item list is used, served lines included, because Accept All
            // takes every un-accepted line.
            return new AcceptLines(LineIdsToAccept(fresh.Items), FromCanon: true, null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // FromCanon stays true even on failure, since the fetch path was taken; the empty list
            // plus the exception lets the caller report a refresh failure instead of an empty
            // accept. Cancellation is excluded by the filter and still propagates.
            return new AcceptLines([], FromCanon: true, e);
        }
    }

    /// <summary>
    /// True when the server queued the order but no staff has accepted it yet
    /// ("awaiting" on the guest page). Once accepted, the order is a normal kitchen ticket.
    /// </summary>
    public static bool IsPendingAcceptance(string status) => status == OrderStatuses.GuestPlaced;

    /// <summary>
    /// Whether the Cancel order action applies to a row in <paramref name="status"/>:
    /// every status except an already cancelled order.
    /// </summary>
    public static bool CanCancelOrder(string status) => status != "cancelled";
}
