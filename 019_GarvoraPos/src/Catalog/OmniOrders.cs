using System.Globalization;
using Garvora.Core.Models;

namespace Garvora.Pos.Catalog;

/// <summary>
/// The restaurant screen's local selectors — "omni" is where an order came from (till, QR,
/// kiosk, marketplace). Pure.
/// </summary>
public static class OmniOrders
{
    /// <summary>Non-empty, unsuperseded orders of the location that carry no source.</summary>
    public static IReadOnlyList<OrderSummary> OrdersForLocation(
        IEnumerable<OrderSummary> orders, string locationId) =>
        orders.Where(o =>
            (locationId == null || o.LocationId == locationId) &&
            (string.IsNullOrWhiteSpace(o.Source) && o.Status != "superseded") &&
            (o.ItemsCount > 0 || o.TotalAmount > 0d))
          .ToList();

    /// <summary>The orders still under way: those whose status is not a closed one.</summary>
    public static IReadOnlyList<OrderSummary> ActiveOrders(IEnumerable<OrderSummary> orders) =>
        orders.Where(o => !Garvora.Orders.Logic.OrderStatuses.Closed.Contains(o.Status ?? "")).ToList();

    /// <summary>Orders waiting to be handed over, earliest due first.</summary>
    public static IReadOnlyList<OrderSummary> HandoffQueue(
        IEnumerable<OrderSummary> orders, string locationId) =>
        OrdersForLocation(orders, locationId).Where(CanHandOver)
            .OrderBy(o => o.ScheduledFor ?? o.SessionStart ?? "", StringComparer.Ordinal).ToList();

    /// <summary>
    /// Either field set to "paid" counts, so an order whose status says paid is treated as paid
    /// even if its payment status lags.
    /// </summary>
    public static bool IsPaid(OrderSummary o) => o.PaymentStatus == "paid" || o.Status == "paid";
    /// <summary>
    /// Only the payment status is consulted; a status of "refunded" alone does not count.
    /// </summary>
    public static bool IsRefunded(OrderSummary o) => o.PaymentStatus == "refunded";

    /// <summary>A pickup order that is neither handed over nor cancelled.</summary>
    public static bool CanHandOver(OrderSummary o) =>
        o.OrderType == "pickup" && !o.HandedOver && o.Status != "cancelled";

    /// <summary>Match by order id (full, contained, or ≥8-char prefix), order number, customer name, or QR code name.</summary>
    public static IReadOnlyList<OrderSummary> Search(IReadOnlyList<OrderSummary> @base, string query)
    {
        // Lower-casing here and on each field below makes every match case-insensitive; whitespace
        // around the query is ignored.
        var q = query.Trim().ToLowerInvariant();
        if (q.Length == 0) return @base;
        // Keeps only the digits, so a query like "#42" still matches order number 42; orders
        // numbered 0 never match by number.
        var digits = new string(q.Where(char.IsDigit).ToArray());
        return @base.Where(o =>
        {
            var id = o.OrderId.ToLowerInvariant();
            // The query may sit inside the id, or, once it is at least 8 characters, the id may
            // sit inside the query, e.g. a pasted string carrying the full id.
            return id.Contains(q, StringComparison.Ordinal) ||
                   (q.Length >= 8 && q.Contains(id, StringComparison.Ordinal)) ||
                   (o.OrderNumber != 0 && digits.Length > 0 &&
                    o.OrderNumber.ToString(CultureInfo.InvariantCulture) == digits) ||
                   (o.CustomerName?.ToLowerInvariant().Contains(q, StringComparison.Ordinal) ?? false) ||
                   o.QrCodeName?.ToLowerInvariant() == q;
        }).ToList();
    }
}
