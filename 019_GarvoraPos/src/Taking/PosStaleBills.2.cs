using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Logic;

namespace Garvora.Pos.Taking;

/// <summary>How stale a stranded table's bills are: a count of hours, or 0 ⇒ chips never.
/// `Number`|`String`, ignoring NaN/Infinity, `int`, clamped `1..MaxH`.</summary>
public static class PosStaleBills
{
    /// <summary>
    /// One week in hours; a larger stored value is cut down to this rather than hiding the chips.
    /// </summary>
    public const int MaxH = 168;
    /// <summary>
    /// 0 comes first and means the chips are off; every other choice already lies inside 1..MaxH.
    /// </summary>
    public static readonly IReadOnlyList<int> Choices = [0, 4, 8, 12, 24];

    /// <summary>Serving's `Number(v)`: any value: a `number` keeps itself, a `String` is
    /// `Number(s)` (`Number("12abc")` is NaN). Strict JSON has no Infinity literal, so only a
    /// parsed string can be non-finite: and a non-finite value hides as 0.</summary>
    public static int HoursOf(JsonNode? v) =>
        v is JsonValue j && (j.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => double.TryParse(j.GetValue<string>().Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (double?)d : null,
            System.Text.Json.JsonValueKind.Number => double.TryParse(j.ToJsonString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var n) ? (double?)n : null,
            _ => (double?)null
        }) is { } nn
            ? Hours(nn)
            : 0;

    /// <summary>Serving's own rule: a finite positive value rounds and clamps to `1..MaxH`, 0,
    /// negative or non-finite is 0.</summary>
    public static int Hours(double? n) =>
        n is double f && double.IsFinite(f) && f > 0 ? Math.Clamp((int)Math.Round(f, MidpointRounding.AwayFromZero), 1, MaxH) : 0;

    /// <summary>The orders open at least `hours`, oldest first; the one named by `excludeId`
    /// and the ones with no parseable open time are left out.</summary>
    public static IReadOnlyList<Bill<TOrder>> Stale<TOrder>(IEnumerable<TOrder> orders, int hours,
        long nowMs, string? excludeId, Func<TOrder, string> id, Func<TOrder, string?> openedAt)
    {
        // The hours are clamped again here, so a caller passing 0, a negative count or more than
        // MaxH gets the same result as the setting itself: no chips for 0 or below, and at most
        // 168 hours.
        var h = Hours(hours);
        // The cutoff is nowMs minus h hours in milliseconds, so with h = 4 an order opened 4h 0m
        // ago is included and one opened 3h 59m ago is not. Each bill's hours are floored but
        // never shown below h, so an order open 5.7 hours reports 5.
        return h == 0
            ? []
            : [
                ..orders.Where(o => excludeId is null || id(o) != excludeId)
                    .Select(o => (Order: o, At: ParseMs(openedAt(o))))
                    .Where(x => x.At is long at && at <= nowMs - h * 3600000L)
                    .OrderBy(x => x.At)
                    .Select(x => new Bill<TOrder>(x.Order, Math.Max(h, (int)Math.Floor((nowMs - x.At!.Value) / 3600000d))))
            ];
    }

    /// <summary>The ids sorted ordinally and joined by commas: the key a hidden set of chips is
    /// remembered under.</summary>
    public static string Key(IEnumerable<string> ids) => string.Join(",", ids.Order(StringComparer.Ordinal));

    /// <summary>Whether every bill behind the chips was already in the hidden key; a new stale
    /// bill shows them again.</summary>
    public static bool Hidden(string hiddenKey, IReadOnlyCollection<string> ids) =>
        !string.IsNullOrEmpty(hiddenKey) && ids.Count > 0
            && hiddenKey.Split(',').ToHashSet(StringComparer.Ordinal).IsSupersetOf(ids);

    /// <summary>A `Date.parse` of what the view persists: an ISO-8601 instant, read as UTC
    /// when it carries no offset.</summary>
    public static long? ParseMs(string? s) =>
        !string.IsNullOrWhiteSpace(s) && DateTimeOffset.TryParse(s.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d) ? d.ToUnixTimeMilliseconds() : (long?)null;

    /// <summary>Serving's `isOpenBill` (a non-dine-in `source`, a `status` off the open set, no
    /// line is not a table left open), plus the summary's own `ItemsCount` — 0 on a thin
    /// tenant response that still names the lines. `guestBeforeAcceptance` asks whether an
    /// order not yet accepted counts as open.</summary>
    public static bool IsOpenBill(OrderSummary o, bool guestBeforeAcceptance = false) =>
        string.IsNullOrWhiteSpace(o.Source)
            && (o.Status.Length == 0 || OrderStatuses.IsCashierOpenOrderStatus(o.Status, guestBeforeAcceptance))
            && (o.ItemsCount > 0 || o.ItemIds.Count > 0 || o.TotalAmount > 0);

    /// <summary>This location's dormant dine-in bills: the same `isOpenBill`/`locationId`/
    /// sessionStart-fallback rule, past `hours`, the one named by `excludeId` set aside.</summary>
    public static IReadOnlyList<Bill<OrderSummary>> ForLocation(IEnumerable<OrderSummary> orders,
        string? locationId, int hours, long nowMs, string? excludeId) =>
        Stale(orders.Where(o => IsOpenBill(o) && (string.IsNullOrEmpty(locationId) || o.LocationId == locationId)),
            hours, nowMs, excludeId, o => o.OrderId, o => o.SessionStart ?? o.UpdatedAt);

    /// <summary>The bill label: the order number (or the id's first six characters), the QR
    /// code's name or code, and the tab name, joined by " · ".</summary>
    public static string Label(OrderSummary o) =>
        string.Join(" · ", new[]
        {
            o.OrderNumber > 0 ? "#" + o.OrderNumber.ToString(CultureInfo.InvariantCulture) : o.OrderId[..Math.Min(6, o.OrderId.Length)],
            !string.IsNullOrWhiteSpace(o.QrCodeName) ? o.QrCodeName : !string.IsNullOrWhiteSpace(o.QrCode) ? o.QrCode : null,
            string.IsNullOrWhiteSpace(o.TabName) ? null : o.TabName
        }.Where(x => x is not null));

    /// <summary>A stale order and the whole hours it has been open.</summary>
    public sealed record Bill<TOrder>(TOrder Order, int Hours);
}
