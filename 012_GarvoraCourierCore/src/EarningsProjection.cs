using System.Collections.Generic;
using System.Linq;
using Garvora.Delivery.Format;

namespace Garvora.Courier.Core;

/// <summary>
/// The courier's earnings for the current shift, read from the feed sections
/// the state already holds plus the shift distance counter. Nothing leaves the
/// pure contract layer: no archive, no network, no clock.
/// </summary>
/// <remarks>
/// Tips are summed from <see cref="Garvora.Delivery.Models.CourierOrder.Tip"/>;
/// cash to settle is the per-order math of
/// <see cref="Garvora.Delivery.Format.DeliveryFormat"/>, the same the feed itself uses.
/// </remarks>
public static class EarningsProjection
{
    public static CourierEarningsView Of(CourierUiState ui)
    {
        var delivered = ui.Sections.DeliveredToday;
        // With no delivery today the currency is null, so both formatted amounts are built without
        // one; the first order's currency stands for the whole list.
        var currency = delivered.FirstOrDefault()?.Currency;
        // Sum over an empty list is zero, so an empty shift still yields a view rather than
        // failing.
        var tips = delivered.Sum(o => o.Tip);
        // Cash goes through the feed's own settlement math so the total always matches what the
        // feed reports for the same orders.
        var cash = Garvora.Delivery.Format.DeliveryFormat.CashToSettle(delivered);
        var notice = ui.Sections.Notice;
        // The delivered list is passed as the history as-is, so the count and the rows always
        // describe the same orders.
        return new CourierEarningsView(
            delivered.Count,
            tips,
            DeliveryFormat.FormatPrice(tips, currency),
            cash,
            DeliveryFormat.FormatPrice(cash, currency),
            ui.ShiftDistanceKm,
            delivered,
            notice.HistoryPartial,
            notice.HistoryDeferred);
    }
}

/// <summary>
/// The courier's delivered-today view — readings over the already-scoped feed
/// sections, never a re-filter or a second feed. Carries typed numbers and the
/// raw rows; rendering localises the label strings.
/// </summary>
public sealed record CourierEarningsView(
    /// <summary>The courier's deliveries closed today.</summary>
    int DeliveredCount,
    /// <summary>Sum of the closed deliveries' tips, in the order currency.</summary>
    double Tips,
    /// <summary>
    /// <see cref="Tips"/> formatted per the order currency.
    /// </summary>
    string TipsText,
    /// <summary>Cash to settle over the closed deliveries.</summary>
    double CashToSettle,
    /// <summary>
    /// <see cref="CashToSettle"/> formatted per the order currency.
    /// </summary>
    string CashToSettleText,
    /// <summary>
    /// Distance covered in this shift, in km
    /// (<see cref="CourierUiState.ShiftDistanceKm"/>).
    /// </summary>
    double DistanceKm,
    /// <summary>The closed deliveries.</summary>
    IReadOnlyList<Garvora.Delivery.Models.CourierOrder> History,
    /// <summary>The history is bounded and the settled archive is partial.</summary>
    bool HistoryPartial,
    /// <summary>Settled archived deliveries beyond the kept history.</summary>
    int HistoryDeferred
);
