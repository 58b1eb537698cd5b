using System.Globalization;

namespace Garvora.Business.Notify;

/// <summary>
/// The pure half of push for the store apps: turning a platform event into the
/// wire keys the NOTIFICATION contract delivers, the collapse key, and the
/// once-per-event ledger. Nothing touches a framework.
/// </summary>
public static class BusinessPush
{
    /// <summary>
    /// The <c>device.claim</c> surface the store apps hold: the connection the
    /// SERVER pushes orders on is bound to this name and to the store.
    /// </summary>
    public const string Surface = "business";

    /// <summary>
    /// Payload → the wire keys the NOTIFICATION packet delivers:
    /// <c>type=order:new</c>, the display fields, an <c>eventId</c> naming the
    /// order so reconnect catch-up dedupes exactly this event, and a
    /// <c>locationId</c> for the "always at this store" action.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FromOrderAlert(
        string orderId, int orderNumber, string locationId,
        int? itemCount = null, double? totalAmount = null)
    {
        // A non-positive orderNumber is sent as an empty string, not omitted, so the key is always
        // present. orderId is used verbatim both here and inside eventId.
        var wire = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["type"] = "order:new",
            ["orderId"] = orderId,
            ["orderNumber"] = orderNumber > 0
                ? orderNumber.ToString(CultureInfo.InvariantCulture)
                : "",
            // eventId is the whole dedupe key, so it must name THIS order: one
            // per order, not one shared by every order.
            ["eventId"] = "live:order:new:" + orderId,
        };
        // locationId is omitted entirely when it is null or empty, so receivers must treat it as
        // optional.
        if (!string.IsNullOrEmpty(locationId)) wire["locationId"] = locationId;
        // Only null is omitted. A zero item count is still sent as "0".
        if (itemCount is { } n) wire["itemCount"] = n.ToString(CultureInfo.InvariantCulture);
        // Invariant culture keeps the dot separator on every device. "0.##" drops trailing zeros,
        // so 10.0 gives "10" and 12.5 gives "12.5".
        if (totalAmount is { } t) wire["totalAmount"] = t.ToString("0.##", CultureInfo.InvariantCulture);
        return wire;
    }

    /// <summary>
    /// One shape for every business notification that carries a target: per-target
    /// within a kind, so a second notice for the same target REPLACES the first
    /// banner's content in place rather than stacking, and orders, leads and
    /// reservations never overwrite each other.
    /// </summary>
    public static string? CollapseKey(PushNotice n) => n.TargetId is null ? null
        : (n.Kind == PushKind.Order ? "order:" : n.Kind == PushKind.Lead ? "lead:" : "reservation:")
          + n.TargetId;

    /// <summary>
    /// The per-event presentation ledger key. The same id-bearing payload can
    /// legitimately arrive twice in one session (the live push, then the
    /// reconnect catch-up), and their other fields may differ, so the ledger keys
    /// on the target and the key is type-scoped: one target is presented at most
    /// once per type. A notice without a target has no key.
    /// </summary>
    public static string? DedupKey(string type, PushNotice n) =>
        n.TargetId is not null ? type + "|" + n.TargetId : null;
}

/// <summary>
/// The once-per-event presentation ledger (a lock serialises the check-and-add, so
/// two deliveries racing for one event present once). Bounded FIFO because the seen
/// set only ever needs to span a reconnect, not a whole session.
/// </summary>
public sealed class PresentedNotices(int capacity = 500)
{
    /// <summary>
    /// Guards _seen and _order together, so the set and the queue always hold the same keys.
    /// </summary>
    private readonly System.Threading.Lock _lock = new();
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    /// <summary>True the first time a key is seen, false after. A null key is
    /// always admitted: skipping the alert entirely would trade a possible
    /// duplicate chime for a lost one.</summary>
    public bool TryAdd(string? key)
    {
        // A null key never takes the lock and is never stored, so it is admitted on every call.
        if (key is null) return true;
        lock (_lock)
        {
            // HashSet.Add returns false for a key already held, which is what makes a second
            // delivery return false.
            if (!_seen.Add(key)) return false;
            // The queue records arrival order so that the oldest key is evicted first. With
            // capacity 500, the 501st key evicts the first one, and that evicted key is then
            // admitted again. A capacity of zero or less evicts each key at once, so every key is
            // admitted.
            _order.Enqueue(key);
            while (_order.Count > capacity) _seen.Remove(_order.Dequeue());
            return true;
        }
    }
}
