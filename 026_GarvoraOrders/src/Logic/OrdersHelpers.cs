using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>Waiter-call pure core — the reason vocabulary the KDS
/// emits on OrderUpdated.waiterCall.reason, plus the classic WS-path dedupe
/// predicates. Pure string sets / payload parsing — never the impure timer/toast
/// transport around them.</summary>
public static class WaiterCalls
{
    public const string Water = "water";
    public const string Bill = "bill";
    public const string MenuHelp = "menu_help";
    public const string Other = "other";

    /// <summary>KDS validWaiterCall TTL — wire-timestamp
    /// provenance validation is UI transport; lives here for reuse.</summary>
    public const long ValidMs = 600_000L;

    /// <summary>Localized label for a call reason; unknown reasons map to "other".</summary>
    public static string ReasonLabel(string? reason, OrdersText s) =>
        (reason?.Trim().ToLowerInvariant()) switch
        {
            Bill => s["CallReasonBill"],
            Water => s["CallReasonWater"],
            MenuHelp => s["CallReasonMenuHelp"],
            _ => s["CallReasonOther"],
        };

    /// <summary>data.waiterCall object guard (active
    /// boolean + nullable reason/timestamp strings); null when the WS payload
    /// carries no waiterCall object.</summary>
    public static WsWaiterCall? ParseWs(JsonObject data)
    {
        if (data?["waiterCall"] is not JsonObject wc)
            return null;
        // Anything other than a JSON true, such as "true" as a string or a missing field, reads as
        // inactive.
        var active = (wc["active"] as JsonValue)?.TryGetValue<bool>(out var b) == true && b;
        return new WsWaiterCall(
            Active: active,
            Info: new WaiterCallInfo(Json(wc["reason"]), Json(wc["timestamp"])));
    }

    /// <summary>Keep the fed map to keys whose orders persist as active
    /// (WaiterCallActive — the orders DTO identity). Without applying this in
    /// the poll path a missed WS active=false would leave the alert ringing.
    /// Returns the input unchanged when the map is empty.</summary>
    public static IReadOnlyDictionary<string, WaiterCallInfo> Reconcile(
        IReadOnlyDictionary<string, WaiterCallInfo> calls, IEnumerable<OrderSummary> orders)
    {
        // An empty map is returned as the same instance without enumerating orders.
        if (calls.Count == 0) return calls;
        // Orders missing from the poll drop their entries as well, not just orders polled as
        // inactive.
        var active = orders.Where(o => o.WaiterCallActive).Select(o => o.OrderId).ToHashSet();
        return calls.Where(kv => active.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>The per-poll bounded backfill: active rows
    /// the fed map lacks (unattempted), capped — first five in poll order
    /// by default.</summary>
    public static IReadOnlyList<OrderSummary> ToBackfill(
        IEnumerable<OrderSummary> orders, IReadOnlyDictionary<string, WaiterCallInfo> calls,
        IReadOnlySet<string> attempted, int limit = 5) =>
        orders.Where(o => o.WaiterCallActive && !calls.ContainsKey(o.OrderId) && !attempted.Contains(o.OrderId))
            .Take(limit).ToList();

    /// <summary>activationTimeMs.</summary>
    public static long? SinceMs(OrderSummary o, WaiterCallInfo? info)
    {
        // Order of preference: the call's own timestamp, then the order's update time, then the
        // session start.
        var wire = info?.Timestamp ?? o.UpdatedAt ?? o.SessionStart;
        if (wire is null)
            return null;
        if (DateTimeOffset.TryParse(wire, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var dto))
            return dto.ToUnixTimeMilliseconds();
        // Fallback for wires carrying Unix milliseconds as a numeric string.
        return long.TryParse(wire, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n : null;
    }

    /// <summary>The classic WS-CQRS per-event alert gate over the
    /// OrderCreated/OrderUpdated branches.</summary>
    public static WsAlertDecision ClassicWsAlerts(
        WaiterCallDeduper deduper, OrderSummary? entry, bool isNewOrder, string? waiterCallTs)
    {
        // The deduper is consulted even for inactive entries so that its state is cleared.
        var callAlert = entry is not null
            && deduper.ShouldAnnounce(entry.OrderId, entry.WaiterCallActive, waiterCallTs);
        return new WsAlertDecision(
            Vibrate: isNewOrder || callAlert,
            NewOrder: isNewOrder && entry is not null,
            Call: callAlert);
    }

    /// <summary>
    /// Blank or non-string values become null, so whitespace stamps are treated as absent.
    /// </summary>
    internal static string? Json(JsonNode? n) =>
        (n as JsonValue)?.TryGetValue<string>(out var s) == true && !string.IsNullOrWhiteSpace(s) ? s : null;
}

/// <summary>The per-order waiter-call provenance deduper.</summary>
public sealed class WaiterCallDeduper
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, string> _lastAnnounced = [];
    /// <summary>
    /// Starts with a space so that no trimmed wire timestamp can equal this sentinel.
    /// </summary>
    private const string ActiveNoTs = " active-no-timestamp";

    /// <summary>Inactive clears; an active transition with an
    /// identical (or tsless &lt;-&gt; tsful) stamp is a repeat and returns false
    /// (a tsless stamp is upgraded to the tsful one).</summary>
    public bool ShouldAnnounce(string orderId, bool active, string? timestamp)
    {
        using var _ = _lock.EnterScope();
        // An inactive event forgets the order, so the next activation always announces, even with
        // the same stamp as before.
        if (!active)
        {
            _lastAnnounced.Remove(orderId);
            return false;
        }
        var key = timestamp ?? ActiveNoTs;
        if (_lastAnnounced.TryGetValue(orderId, out var last))
        {
            // A tsless stamp on either side counts as a repeat, so an event arriving without a
            // timestamp never re-rings a call already announced with one, and vice versa.
            if (last == key || last == ActiveNoTs || key == ActiveNoTs)
            {
                // Upgrading a tsless entry to the real stamp means a later, different stamp is
                // compared against that stamp and still announces.
                if (last == ActiveNoTs && key != ActiveNoTs)
                    _lastAnnounced[orderId] = key;
                return false;
            }
        }
        _lastAnnounced[orderId] = key;
        return true;
    }

    public void Clear()
    {
        using var _ = _lock.EnterScope();
        _lastAnnounced.Clear();
    }
}
