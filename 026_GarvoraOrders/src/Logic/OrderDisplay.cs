using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>
/// Pure display-language helpers shared by the staff order screens: status words and
/// colors, time-in-status, empty-draft detection, the waiter-call window, and the
/// money format. Internal language (workflow statuses, flows, transfer modes) stays
/// English on the wire; translation happens here, at the boundary, through the
/// consumer's <see cref="OrdersText"/> provider.
/// </summary>
public static class OrderDisplay
{
    /// <summary>Unknown-status ink — gray #6B7280.</summary>
    public const uint UnknownStatusColor = 0xFF6B7280;

    /// <summary>Accent per status, as a 0xAARRGGBB literal. Unknown
    /// falls back to <see cref="UnknownStatusColor"/>.</summary>
    public static uint StatusColor(string status) =>
        OrderStatuses.Normalize(status) switch
        {
            "new" => 0xFF3B82F6,
            "in_progress" => 0xFFF97316,
            "ready" => 0xFF65A30D,
            "awaiting_pickup" => 0xFF6366F1,
            "delivering" => 0xFF14B8A6,
            "delivered" => 0xFF06B6D4,
            "pending" => 0xFFEAB308,
            "completed" => 0xFF22C55E,
            "served" => 0xFF22C55E,
            "cancelled" => 0xFFEF4444,
            "rejected" => 0xFFEF4444,
            "paid" => 0xFF10B981,
            "superseded" => 0xFF8B5CF6,
            _ => UnknownStatusColor,
        };

    /// <summary>
    /// The display word for a status, in the consumer's language. Unknown passes through
    /// (normalized).
    /// </summary>
    /// <param name="orderType">Needed only for awaiting pickup, which
    /// reads two different ways depending on who collects: pickup → the guest's
    /// cue, delivery → the courier's, otherwise the generic wording.</param>
    public static string StatusLabel(OrdersText s, string status, string? orderType = null) =>
        OrderStatuses.Normalize(status) switch
        {
            "new" => s["StatusNew"],
            "in_progress" => s["StatusInProgress"],
            "ready" => s["StatusReady"],
            "awaiting_pickup" => orderType switch
            {
                "pickup" => s["StatusAwaitingGuest"],
                "delivery" => s["StatusAwaitingCourier"],
                _ => s["StatusAwaitingPickup"],
            },
            "delivering" => s["StatusDelivering"],
            "delivered" => s["StatusDelivered"],
            "pending" => s["StatusPending"],
            "completed" => s["StatusCompleted"],
            "served" => s["StateServed"],
            "cancelled" => s["StatusCancelled"],
            "rejected" => s["StateRejected"],
            "paid" => s["StatusPaid"],
            "superseded" => s["StatusMerged"],
            "returning" => s["StatusReturning"],
            _ => OrderStatuses.Normalize(status),
        };

    // -- time in status ------------------------------------------------

    /// <summary>
    /// Parse <paramref name="iso"/> to unix-ms UTC; null on a missing/unparseable value.
    /// <see cref="DateTimeOffset.TryParse(string, IFormatProvider?, System.Globalization.DateTimeStyles, out DateTimeOffset)"/>
    /// assumes UTC when the string carries no offset.
    /// </summary>
    private static long? Parse(string? iso)
    {
        // Blank or whitespace input is treated as missing rather than handed to the parser.
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // Invariant culture fixes the date grammar regardless of device locale; AssumeUniversal
        // reads an offset-less value as UTC instead of local time.
        return DateTimeOffset.TryParse(
            iso,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var dto)
            ? dto.ToUnixTimeMilliseconds()
            : null;
    }

    /// <summary>
    /// Compact elapsed time since <paramref name="iso"/>: "—" when
    /// the value is missing/unparseable, "&lt;1m" under a minute, "12m" under an hour,
    /// "1h 12m" beyond. Future → "—".
    /// </summary>
    public static string FormatElapsed(long nowMs, string? iso)
    {
        // Both a missing and an unparseable timestamp render as the dash.
        if (Parse(iso) is not {} t) return "—";
        var diff = nowMs - t;
        // A timestamp ahead of the clock, from skew between devices, renders as the dash rather
        // than a negative time.
        if (diff < 0) return "—";
        // Integer division floors, so 59,999 ms is still "<1m" and 90,000 ms is "1m".
        var m = diff / 60_000;
        if (m < 1) return "<1m";
        if (m < 60) return $"{m}m";
        var h = m / 60;
        var rm = m % 60;
        // Whole hours drop the minutes part: 120 minutes gives "2h", 72 minutes gives "1h 12m".
        return rm > 0 ? $"{h}h {rm}m" : $"{h}h";
    }

    // -- waiter call ---------------------------------------------------

    /// <summary>
    /// The waiter call holds for ten minutes from the order's last write (unix-ms):
    /// read seams apply the expiry. A call with no usable timestamp stays valid
    /// (can't judge age).
    /// </summary>
    public static bool IsWaiterCallValid(long nowMs, OrderSummary o)
    {
        // An inactive call is never valid, whatever its age.
        if (!o.WaiterCallActive) return false;
        // UpdatedAt is preferred because the window counts from the last write; SessionStart is
        // only a fallback.
        if ((o.UpdatedAt ?? o.SessionStart) is not {} iso) return true;
        // Valid while under 600,000 ms old; an unparseable stamp keeps the call valid because its
        // age cannot be judged.
        return Parse(iso) is not {} t || nowMs - t < 10L * 60 * 1000;
    }

    // -- browsing sessions ---------------------------------------------

    /// <summary>
    /// How long a "new" session may hang off the active lists with zero lines
    /// before the read-seam filter stops showing it.
    /// </summary>
    public const long BrowsingTtlMs = 30L * 60 * 1000;

    /// <summary>
    /// A new empty order that is really a guest browsing their cart: no lines, status
    /// new (or missing), and started within <see cref="BrowsingTtlMs"/>. A session with no
    /// usable timestamp counts as browsing. Removal sites use <see cref="IsStaleEmpty"/>.
    /// </summary>
    public static bool IsBrowsingSession(long nowMs, OrderSummary o)
    {
        // Either signal of content, the count or the id list, disqualifies the session from being
        // browsing.
        if (o.ItemsCount > 0 || o.ItemIds.Count > 0) return false;
        // A blank status counts as "new"; this is an exact comparison, so "placed" is not treated
        // as new here.
        if ((string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status) != "new") return false;
        // SessionStart is preferred here, the reverse of the waiter-call order, because browsing
        // age counts from when the session opened.
        if ((o.SessionStart ?? o.UpdatedAt) is not {} iso) return true;
        // Under 1,800,000 ms the empty session is still browsing; an unparseable stamp keeps it
        // browsing.
        return Parse(iso) is not {} t || nowMs - t < BrowsingTtlMs;
    }

    /// <summary>
    /// An empty order that no longer counts as a live browsing session
    /// (see <see cref="IsBrowsingSession"/>): not meaningful staff work.
    /// </summary>
    public static bool IsStaleEmpty(long nowMs, OrderSummary o) =>
        o.ItemsCount == 0 && o.ItemIds.Count == 0 && !IsBrowsingSession(nowMs, o);

    // -- money ---------------------------------------------------------

    /// <summary>
    /// Money format: the amount with two decimals followed by the currency symbol.
    /// Known Georgian-Lari + common symbols; unknown ISOs pass through.
    /// </summary>
    public static string FormatPrice(double amount, string currency)
    {
        // The currency code is matched case-insensitively, but an unknown code is shown exactly as
        // it was passed.
        var sym = currency.ToUpperInvariant() switch
        {
            "GEL" => "₾",
            "USD" => "$",
            "EUR" => "€",
            "RUB" => "₽",
            _ => currency,
        };
        // Always two decimals with a dot separator and a space before the symbol: 12.5 GEL gives
        // "12.50 ₾".
        return amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " " + sym;
    }
}
