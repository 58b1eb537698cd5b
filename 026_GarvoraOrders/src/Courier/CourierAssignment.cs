using System.Text.Json.Nodes;
using Garvora.Orders.Logic;

namespace Garvora.Orders.Courier;

/// <summary>
/// The courier assignment gate rules: which orders are aggregator orders, which are the restaurant's own
/// deliveries, and when a courier may be assigned.
/// </summary>
public static class CourierAssignment
{
    /// <summary>Aggregator sources (Glovo, Wolt, Yandex Eda, Deliveroo) — they are NOT assigned by the
    /// app's courier claim.</summary>
    public static readonly IReadOnlySet<string> AggregatorSources = new HashSet<string>
    {
        "glovo", "wolt", "yandexeda", "deliveroo",
    };

    /// <summary>Aggregator orders — not assigned by the app's courier claim.</summary>
    public static bool IsAggregatorOrder(string? source)
        => !string.IsNullOrWhiteSpace(source) && AggregatorSources.Contains(source!);

    /// <summary>
    /// Order type must be exactly "delivery"; a null or empty source counts as the restaurant's
    /// own.
    /// </summary>
    public static bool IsOwnDeliveryOrder(string? source, string? orderType)
        => !IsAggregatorOrder(source) && orderType == "delivery";

    /// <summary>
    /// Canonical courier binding: a non-whitespace <c>courier.sub</c>, unless the status is one of
    /// <see cref="OrderStatuses.CourierReady"/>.
    /// </summary>
    public static string? AssignedCourierSub(string? status, string? courierSub)
    {
        var sub = (courierSub ?? "").Trim();
        if (sub.Length == 0) return null;
        // In a courier-ready status any stored sub is treated as unbound and reports no courier.
        if (status != null && OrderStatuses.CourierReady.Contains(status)) return null;
        return sub;
    }

    /// <summary>A courier may claim the order when its status is one of
    /// <see cref="OrderStatuses.CourierReady"/>.</summary>
    public static bool CourierOrderClaimable(string? status)
        => status is not null && OrderStatuses.CourierReady.Contains(status);

    /// <summary>
    /// The assign-CTA gate: only the restaurant's own delivery orders, never a <c>network</c> dispatch, and
    /// only while the order is <c>delivering</c> or claimable.
    /// </summary>
    public static bool CanAssignCourier(string? status, string? source, string? orderType, string? dispatch)
    {
        if (!IsOwnDeliveryOrder(source, orderType)) return false;
        // Checked after the own-delivery test, so aggregator orders are rejected whatever their
        // dispatch value.
        if (dispatch == "network") return false;
        // "delivering" lets an already assigned order be reassigned; ready statuses allow a first
        // assignment.
        return status == "delivering" || CourierOrderClaimable(status);
    }
}
