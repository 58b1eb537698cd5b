using System.Collections.Concurrent;

namespace Garvora.Business.Notify;

// FCM `data` map the backend emits on new-order pushes, plus collapse and dedup keys.

/// <summary>Push payload helpers for the business surface.</summary>
public static class BusinessPush
{
    public const string Surface = "business";

    /// <summary>
    /// The event id is derived from the order id alone, so repeated alerts for the same order share
    /// one identity.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FromOrderAlert(
        string orderId, int orderNumber, string? locationId,
        int? itemCount = null, double? totalAmount = null)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["type"] = "order:new",
            ["orderId"] = orderId,
            ["orderNumber"] = orderNumber > 0
                ? orderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
            ["eventId"] = "live:order:new:" + orderId,
        };
        if (!string.IsNullOrEmpty(locationId)) map["locationId"] = locationId!;
        if (itemCount is { } c) map["itemCount"] =
            c.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (totalAmount is { } t) map["totalAmount"] =
            t.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        return map;
    }

    /// <summary>Collapse key: `reservation:<id>` / `order:<id>` /
    /// `lead:<id>`, or null when the notice has no id.</summary>
    public static string? CollapseKey(PushNotice n)
        => n.TargetId == null
            ? null
            : (n.Kind == PushKind.Order ? "order:" : n.Kind == PushKind.Lead ? "lead:" : "reservation:")
              + n.TargetId;

    /// <summary>Dedup key `type|targetId`, or null when no target id.</summary>
    public static string? DedupKey(string type, PushNotice n)
        => n.TargetId == null ? null : type + "|" + n.TargetId;
}

/// <summary>Bounded FIFO set for "have we already told the owner about this
/// one" (default capacity 500). Thread-safe.</summary>
public sealed class PresentedNotices(int capacity = 500)
{
    readonly object _lock = new();
    readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    readonly Queue<string> _order = new();

    /// <summary>Null-safe (a notice with no target still passes); false when
    /// the key was already present.</summary>
    public bool TryAdd(string? key)
    {
        // A null key is never recorded, so notices without a target are always presented again.
        if (key == null) return true;
        lock (_lock)
        {
            // HashSet.Add returns false for a duplicate; a duplicate key is neither requeued nor
            // refreshed.
            if (!_seen.Add(key)) return false;
            _order.Enqueue(key);
            while (_order.Count > capacity) _seen.Remove(_order.Dequeue());
            return true;
        }
    }
}
