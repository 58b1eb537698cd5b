using System.Collections.Concurrent;
using System.Text.Json;
using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>
/// Assembles the inputs the pure <see cref="OrderAcceptanceRule"/> decision needs.
/// </summary>
public static class OrderAcceptanceInputs
{
    /// <summary>
    /// This cache of parsed settings is shared by every location and thread, keyed by toggle plus
    /// raw settings text.
    /// </summary>
    private static readonly ConcurrentDictionary<string, OrderAcceptanceSettings> Parsed = new(StringComparer.Ordinal);

    /// <summary>
    /// The per-location acceptance settings from the location records the API already holds. A location not in
    /// the list yields the default settings value.
    /// </summary>
    public static OrderAcceptanceSettings SettingsFor(IReadOnlyList<LocationInfo> locations, string locationId)
    {
        // The id match is ordinal and case-sensitive. With duplicate ids, the first record wins.
        var loc = locations.FirstOrDefault(l => l.Id == locationId);
        if (loc is null) return OrderAcceptanceSettings.None;
        // Blank settings text bypasses the cache, and only the toggle feeds SettingsOf.
        if (string.IsNullOrWhiteSpace(loc.GuestOrderAcceptance))
            return OrderAcceptanceRule.SettingsOf(loc.GuestOrdersBeforeAcceptance, null);
        // The toggle prefix gives the same text under each toggle its own entry: true with text T
        // keys as "1T".
        var key = (loc.GuestOrdersBeforeAcceptance ? "1" : "0") + loc.GuestOrderAcceptance;
        if (Parsed.TryGetValue(key, out var cached)) return cached;
        // This is a coarse bound: once there are more than 256 entries, the whole cache is
        // dropped. It can briefly hold 257.
        if (Parsed.Count > 256) Parsed.Clear();
        return Parsed[key] = OrderAcceptanceRule.SettingsOf(
            loc.GuestOrdersBeforeAcceptance, loc.GuestOrderAcceptance);
    }

    /// <summary>An order whose status is <c>placed</c> or <c>new</c>, so it may still await a decision.</summary>
    public static bool MayAwaitAcceptance(OrderSummary o)
    {
        // A null status reads as empty. Trimming and lowercasing let " Placed " match here, unlike
        // IsPendingAcceptance, which compares exactly.
        var status = (o.Status ?? "").Trim().ToLowerInvariant();
        return status is "placed" or "new";
    }

    /// <summary>
    /// The decision's order half, read from the summary's own denormalized facts.
    /// <paramref name="tableWaiter"/> is the resolved table waiter; it is not part of the summary.
    /// </summary>
    public static AcceptanceOrder OrderOf(OrderSummary o, AcceptanceStaff? tableWaiter = null)
    {
        // A summary without facts still yields an order, with every fact-derived field null.
        var f = o.AcceptanceFacts;
        return new AcceptanceOrder
        {
            Status = o.Status,
            Source = o.Source,
            Channel = f?.Channel,
            CreatedVia = f?.CreatedVia,
            OrderType = o.OrderType,
            QrCode = o.QrCode,
            TableId = f?.TableId,
            LocationId = o.LocationId,
            PlacedAt = f?.PlacedAt,
            AcceptedAt = f?.AcceptedAt,
            Waiter = string.IsNullOrWhiteSpace(o.WaiterSub)
                ? null
                : new AcceptanceWaiter(o.WaiterSub, o.WaiterName, f?.WaiterSource),
            TableWaiter = tableWaiter
        };
    }

    /// <summary>
    /// The order's current verdict under this waiter context, from one <see cref="OrderAcceptanceRule.Decide"/> call.
    /// The settings come from the location records the API already resolved the orders against.
    /// </summary>
    public static AcceptanceVerdict VerdictFor(
        OrderAcceptancePolicy policy, OrderSummary o, IReadOnlyList<LocationInfo> locations, DateTimeOffset now)
    {
        AcceptanceStaff? tz = null;
        var tzOf = policy.TableWaiterOf;
        // The table-waiter lookup runs only for an order with a waiter sub. Otherwise TableWaiter
        // stays null.
        if (tzOf is not null && !string.IsNullOrWhiteSpace(o.WaiterSub))
        {
            try { tz = tzOf(o.WaiterSub!, o.LocationId); } catch (Exception) { tz = null; } // a failing lookup yields no table waiter
        }
        // The waiter flags come from MeAt at this order's location, so one policy can give
        // different verdicts for orders at different locations.
        return OrderAcceptanceRule.Decide(SettingsFor(locations, o.LocationId), policy.MeAt(o.LocationId), OrderOf(o, tz), now);
    }

    /// <summary>
    /// Who accepted &mdash; the summary's denormalized process block. Null until an order is accepted.
    /// </summary>
    public static AcceptedBy? AcceptedByOf(OrderSummary o)
    {
        var f = o.AcceptanceFacts;
        // A null or empty sub means not accepted, even when a name or app is present.
        return f?.AcceptedBySub is not { Length: > 0 } sub ? null : new AcceptedBy(sub, f.AcceptedByName, f.AcceptedByApp);
    }

    /// <summary>The pending status word for a row, derived from its channel.</summary>
    public static string ExpectStatusFor(OrderSummary o) =>
        OrderAcceptanceRule.PendingStatus(OrderAcceptanceRule.ChannelOf(OrderOf(o)));
}
