using Garvora.Core.Json;
using Garvora.Core.Models;
using System.Linq;


namespace Garvora.Orders.Data;

/// <summary>
/// Maps the per-domain orders aggregate, a JSON object keyed by order id, to summary rows.
/// </summary>
public static class OrdersAggregate
{
    /// Parse the raw aggregate JSON text into rows, newest first.
    public static IReadOnlyList<OrderSummary> Parse(string raw)
    {
        // A null deserialization (for example the JSON literal null) becomes an empty map, so the
        // result is an empty list rather than null.
        var dict = GarvoraJson.Deserialize<Dictionary<String, Garvora.Core.Models.OrderCacheEntry>>(raw) ?? new();
        // Sorting is ordinal on the raw timestamp strings, falling back to session start and then
        // to "", so rows with neither timestamp sort last.
        return dict.Select(kv => ToSummary(kv.Key, kv.Value))
            .OrderByDescending(o => o.UpdatedAt ?? o.SessionStart ?? "", StringComparer.Ordinal)
            .ToList();
    }


    /// One cache entry as a summary row — single source of truth; the
    /// home renderers' inline mapping delegates here.
    public static OrderSummary ToSummary(string orderId, OrderCacheEntry e) => new(
        orderId,
        int.TryParse(e.OrderNumber, out var n) ? n : 0,
        e.LocationId ?? "", e.Status ?? "new", e.TotalPrice, e.UnconfirmedPrice ?? 0, e.SessionStart,
        e.UpdatedAt, e.QrCode, e.QrCodeName,
        e.ItemsCount ?? (int)Math.Ceiling((e.ItemIds ?? []).Sum(r => r.Qty)), e.WaiterCallActive == true,
        e.ItemIds ?? [],
        e.InterfaceLanguage, e.OrderType, e.CustomerName, e.PaymentMethod, e.TipAmount ?? 0, e.WaiterSub,
        e.WaiterName, e.PaymentStatus, e.ScheduledFor, e.Source, e.HandedOver == true,
        e.Guests is > 0 ? e.Guests : null,
        Garvora.Orders.Courier.OwnerLifecycle.ValidCustody(
            e.Status,
            e.UnknownFields is { } ef && ef.TryGetValue("courierCustody", out var cc) ? cc : null),
        string.IsNullOrWhiteSpace(e.TabName) ? null : e.TabName.Trim(),
        e.HeldCourse is > 0 ? e.HeldCourse : null,
        string.IsNullOrWhiteSpace(e.HeldSince) ? null : e.HeldSince.Trim());


    /// "{domainFolder}/{orderId}.order.json" with the domain folder and the
    /// order id uppercased; the ".order.json" suffix stays lowercase.
    public static string CanonKey(string domainFolder, string orderId) =>
        $"{domainFolder.ToUpperInvariant()}/{orderId.ToUpperInvariant()}.order.json";
}
