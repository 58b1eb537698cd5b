/*
 * Immutable records hold raw finance facts for orders, order line items, purchases and refunds,
 * and FinanceFacts groups one list of each.
 */
namespace Garvora.Business.Analytics;

/// <summary>Atomic order fact.</summary>
public sealed record OrderFact(string Id, string LocationId, string Date, int Hour, int Dow, bool Cancelled,
    string Type, string Source, string Payment, double Total, double GrossTotal, double DeliveryFee,
    double Tip, double Tax = 0, double ServiceCharge = 0, double Discount = 0,
    string WaiterSub = "", string WaiterName = "");
public sealed record OrderItemFact(string OrderId, string ItemId, string Name, double Qty, double Total);
public sealed record PurchaseFact(string DocId, string LocationId, string Date, double Total);
/// <summary>
/// A refund carries only a location, a date and an amount, with no field tying it to a particular
/// order.
/// </summary>
public sealed record RefundFact(string LocationId, string Date, double Amount);

/// <summary>Raw fact set.</summary>
public sealed record FinanceFacts
{
    /// <summary>
    /// Each list defaults to an empty array, so a FinanceFacts built without setting a list yields
    /// zero items rather than null.
    /// </summary>
    public IReadOnlyList<OrderFact> Orders { get; init; } = Array.Empty<OrderFact>();
    public IReadOnlyList<OrderItemFact> Items { get; init; } = Array.Empty<OrderItemFact>();
    public IReadOnlyList<PurchaseFact> Purchases { get; init; } = Array.Empty<PurchaseFact>();
    public IReadOnlyList<RefundFact> Refunds { get; init; } = Array.Empty<RefundFact>();
}
