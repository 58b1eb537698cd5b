using System.Text.Json;
using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>The line ids an accept / reject is about to decide, and where they came from.</summary>
/// <param name="LineIds">The uncommitted line ids.</param>
/// <param name="FromCanon">True when the lines came from the canon fetch; false when from the open order.</param>
/// <param name="Failure">Why a canon fetch failed &mdash; set only on failure.</param>
public sealed record AcceptLines(
    IReadOnlyList<string> LineIds,
    bool FromCanon,
    Exception? Failure);

/// <summary>
/// The waiter-app accept / reject gate.
/// </summary>
public static class OrderAcceptance
{
    /// <summary>
    /// The lifecycle state of one line: its workflow status, else derived from the completed / locked columns.
    /// </summary>
    public static string EffectiveWorkflowStatus(this OrderItem item) =>
        item.WorkflowStatus
        ?? (item.Completed == true ? "served" : item.Locked == true ? "accepted" : "new");

    /// <summary>
    /// The line ids the waiter is about to accept: every line whose effective lifecycle is still
    /// new and carries an id.
    /// </summary>
    public static IReadOnlyList<string> LineIdsToAccept(IEnumerable<OrderItem> items) =>
        items.Where(i => i.EffectiveWorkflowStatus() == "new" && !string.IsNullOrWhiteSpace(i.LineId)).Select(i => i.LineId).ToList();

    /// <summary>
    /// The line ids a waiter's accept / reject is about to decide &mdash; the uncommitted lines of the order.
    /// </summary>
    /// <remarks>
    /// An open order matching <paramref name="orderId"/> supplies its own lines; otherwise they are read from canon.
    /// A failed canon read is returned in <see cref="AcceptLines.Failure"/>, never thrown; cancellation still propagates.
    /// </remarks>
    public static async Task<AcceptLines> ResolveAcceptLineIdsAsync(
        string orderId, OrderFile? openOrder, Func<Task<OrderFile>> fetchCanon)
    {
        // The order ids are compared ignoring case. A null open order or a different id falls
        // through to canon, so fetchCanon runs only when the open order cannot answer.
        if (openOrder is not null && string.Equals(openOrder.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
            return new AcceptLines(LineIdsToAccept(openOrder.Items), FromCanon: false, Failure: null);
        // Any non-cancellation failure gives an empty id list with FromCanon still true. This
        // includes an exception thrown by fetchCanon before it returns a task. An empty LineIds
        // therefore means nothing to decide only when Failure is null.
        try { return new AcceptLines(LineIdsToAccept((await fetchCanon().ConfigureAwait(false)).Items), FromCanon: true, Failure: null); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new AcceptLines([], FromCanon: true, ex); }
    }

    /// <summary>True while an order is still awaiting a waiter decision (status <c>placed</c>).</summary>
    public static bool IsPendingAcceptance(string? status) => status == "placed";

    /// <summary>
    /// True while an order can still be cancelled: every status except the terminal <c>cancelled</c>.
    /// </summary>
    public static bool CanCancelOrder(string? status) => status != "cancelled";
}
