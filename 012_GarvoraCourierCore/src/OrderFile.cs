/*
 * Builds an init-only OrderFile record from order JSON given either as text or as a parsed object.
 * The text overload hands the string to Lenient.ParseObject and then to the object overload. That
 * overload reads scalar members through the Lenient helpers and hands the customer, delivery,
 * courier and each item to their own Parse methods. Payment, refund, revision and lifecycle
 * members are stored unchanged via Lenient.Raw. LifecycleCanon later combines the status, the
 * courier fields and the parsed lifecycle node into one Canon value.
 */
using System.Text.Json.Nodes;

namespace Garvora.Courier.Core;

/// <summary>
/// Tolerant reader of the shared order-file shape. Explicitly read: orderId,
/// orderNumber, locationId, status, source, orderType, createdAt, placedAt,
/// updatedAt, totalAmount, tipAmount, currency, customer, delivery, courier,
/// paymentMethod, paymentStatus, notes, items. Missing amounts default to 0 and
/// the item list is never null. The remaining envelope members are kept as raw
/// JSON nodes.
/// </summary>
public sealed record OrderFile
{
    public string? OrderId { get; init; }
    public int? OrderNumber { get; init; }
    public string? LocationId { get; init; }
    public string? Status { get; init; }
    public string? Source { get; init; }
    public string? OrderType { get; init; }
    /// <summary>
    /// The empty-array initializer keeps Items non-null even when a record is built directly with
    /// an object initializer that leaves Items out.
    /// </summary>
    public IReadOnlyList<OrderItem> Items { get; init; } = Array.Empty<OrderItem>();
    public string? CreatedAt { get; init; }
    public string? PlacedAt { get; init; }
    public string? UpdatedAt { get; init; }
    /// <summary>
    /// Unlike EtaMinutes, both amounts are non-nullable, so a zero here cannot tell an explicit
    /// zero apart from an absent or unreadable value.
    /// </summary>
    public double TotalAmount { get; init; }
    public double TipAmount { get; init; }
    public string? Currency { get; init; }
    public OrderCustomer? Customer { get; init; }
    public OrderDelivery? Delivery { get; init; }
    public CourierAssignment? Courier { get; init; }
    public string? PaymentMethod { get; init; }
    public string? PaymentStatus { get; init; }
    public string? Notes { get; init; }

    /// <summary>
    /// These nodes are kept for callers to interpret; nothing in this record reads their contents.
    /// </summary>
    public JsonNode? OrderTotal { get; init; }
    public JsonNode? AmountDueMinor { get; init; }
    public JsonNode? PaidAmountMinor { get; init; }
    public JsonNode? PaymentChargeId { get; init; }
    public JsonNode? PosPayment { get; init; }
    public JsonNode? Refunds { get; init; }
    public string? ScheduledFor { get; init; }
    /// <summary>
    /// EtaMinutes stays nullable, so a missing estimate remains distinguishable from an estimate of
    /// zero minutes.
    /// </summary>
    public double? EtaMinutes { get; init; }
    public JsonNode? CourierLifecycle { get; init; }
    public JsonNode? OrderRevision { get; init; }

    /// <summary>
    /// Whatever Lenient.ParseObject returns for null or malformed text is passed straight on to the
    /// object overload.
    /// </summary>
    public static OrderFile Parse(string? raw) => Parse(Lenient.ParseObject(raw));

    public static OrderFile Parse(JsonObject o)
    {
        var items = new List<OrderItem>();
        // An items value that is absent or not a JSON array leaves the list empty rather than
        // failing.
        if (o["items"] is JsonArray arr)
        {
            foreach (JsonNode? n in arr)
            {
                OrderItem? item = OrderItem.Parse(n);
                // Entries for which OrderItem.Parse returns null are dropped. For example, an
                // array of three entries with one unparseable entry yields two items, so positions
                // in Items may not match positions in the source array.
                if (item != null) items.Add(item);
            }
        }
        // Nested members are parsed independently, so one unreadable member does not stop the
        // others from being read.
        return new OrderFile
        {
            OrderId = Lenient.Str(o["orderId"]),
            OrderNumber = Lenient.Int(o["orderNumber"]),
            LocationId = Lenient.Str(o["locationId"]),
            Status = Lenient.Str(o["status"]),
            Source = Lenient.Str(o["source"]),
            OrderType = Lenient.Str(o["orderType"]),
            Items = items,
            CreatedAt = Lenient.Str(o["createdAt"]),
            PlacedAt = Lenient.Str(o["placedAt"]),
            UpdatedAt = Lenient.Str(o["updatedAt"]),
            TotalAmount = Lenient.Num(o["totalAmount"]) ?? 0,
            TipAmount = Lenient.Num(o["tipAmount"]) ?? 0,
            Currency = Lenient.Str(o["currency"]),
            Customer = OrderCustomer.Parse(o["customer"]),
            Delivery = OrderDelivery.Parse(o["delivery"]),
            Courier = CourierAssignment.Parse(o["courier"]),
            PaymentMethod = Lenient.Str(o["paymentMethod"]),
            PaymentStatus = Lenient.Str(o["paymentStatus"]),
            Notes = Lenient.Str(o["notes"]),
            OrderTotal = Lenient.Raw(o, "orderTotal"),
            AmountDueMinor = Lenient.Raw(o, "amountDueMinor"),
            PaidAmountMinor = Lenient.Raw(o, "paidAmountMinor"),
            PaymentChargeId = Lenient.Raw(o, "paymentChargeId"),
            PosPayment = Lenient.Raw(o, "posPayment"),
            Refunds = Lenient.Raw(o, "refunds"),
            ScheduledFor = Lenient.Str(o["scheduledFor"]),
            EtaMinutes = Lenient.Num(o["etaMinutes"]),
            CourierLifecycle = Lenient.Raw(o, "courierLifecycle"),
            OrderRevision = Lenient.Raw(o, "orderRevision"),
        };
    }

    /// <summary>
    /// <see cref="global::Garvora.Delivery.Lifecycle.CourierLifecycle.Canon"/> projection
    /// of the status, courier assignment and lifecycle node.
    /// </summary>
    public global::Garvora.Delivery.Lifecycle.CourierLifecycle.Canon LifecycleCanon() =>
        new(
            Status,
            Courier?.Sub,
            Courier?.Name,
            Courier?.TakenAt,
            Courier?.PickedUpAt,
            Courier?.DeliveredAt,
            global::Garvora.Delivery.Lifecycle.CourierLifecycle.Parse(CourierLifecycle));
}
