/*
 * Immutable order-cache and customer records built from loosely typed JSON objects. Both Parse
 * methods read fields through Lenient, so a missing or mistyped field gives null, or 0 for the
 * price, instead of an exception. The cache entry keeps custody as a cloned raw node, while
 * CachedOrderRef holds a typed custody marker.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Courier.Core;

/// <summary>Запись кэша заказов.</summary>
public sealed record OrderCacheEntry
{
    public string? LocationId { get; init; }
    public string? OrderNumber { get; init; }
    public string? Status { get; init; }
    public string? Source { get; init; }
    /// <summary>
    /// A missing or unparsable totalPrice falls back to 0: the string "12.50" gives 12.5, and "abc"
    /// gives 0.
    /// </summary>
    public double TotalPrice { get; init; }
    public string? UpdatedAt { get; init; }
    public string? SessionStart { get; init; }
    /// <summary>
    /// Null when the value is fractional or outside int32: "3" gives 3, and 3.5 gives null.
    /// </summary>
    public int? ItemsCount { get; init; }
    public string? OrderType { get; init; }
    /// <summary>
    /// Holds a deep clone, so the entry never shares a node with the source tree.
    /// </summary>
    public JsonNode? CourierCustody { get; init; }

    public static OrderCacheEntry Parse(JsonObject o) => new()
    {
        LocationId = Lenient.Str(o["locationId"]), OrderNumber = Lenient.Str(o["orderNumber"]),
        Status = Lenient.Str(o["status"]), Source = Lenient.Str(o["source"]),
        TotalPrice = Lenient.Num(o["totalPrice"]) ?? 0, UpdatedAt = Lenient.Str(o["updatedAt"]),
        SessionStart = Lenient.Str(o["sessionStart"]), ItemsCount = Lenient.Int(o["itemsCount"]),
        OrderType = Lenient.Str(o["orderType"]),
        // courier-custody: сырой подузел
        CourierCustody = Lenient.Raw(o, "courierCustody"),
    };
}
public sealed record CachedOrderRef(string OrderId, string LocationId, int OrderNumber,
    string Status, string? Source, double TotalPrice, string? UpdatedAt,
    string? OrderType = null,
    // courier-custody — отметка «свой» вопреки чужому статусу
    Garvora.Delivery.Lifecycle.CourierLifecycle.CustodyMarker? Custody = null);

public sealed record OrderCustomer
{
    public string? Name { get; init; }
    public string? Phone { get; init; }
    public string? PhoneCountry { get; init; }
    public string? Email { get; init; }

    /// <summary>
    /// Input that is not an object gives null, and a numeric phone becomes its JSON text.
    /// </summary>
    public static OrderCustomer? Parse(JsonNode? n) => n is JsonObject o ? new()
    {
        Name = Lenient.Str(o["name"]),
        Phone = Lenient.Str(o["phone"]),
        PhoneCountry = Lenient.Str(o["phoneCountry"]),
        Email = Lenient.Str(o["email"]),
    } : null;
}
