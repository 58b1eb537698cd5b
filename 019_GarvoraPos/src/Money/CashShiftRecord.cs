/*
 * Stores a POS cash shift as an immutable record, holding its opening data, cash movements, close
 * data and an optional report, and converts it to the orders-side CashShift through ToOrdersShift.
 * Status is a plain string, and IsOpen is true only for the exact lowercase value open.
 */
using System.Text.Json.Serialization;
using Garvora.Orders.Entities;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>
/// A cash shift as the POS stores it + the bridge to <see cref="CashShift"/>.
/// </summary>
public sealed record CashShiftRecord
{
    public required string Id { get; init; }
    public string? OpId { get; init; }
    public required string LocationId { get; init; }
    public string? OwnerUid { get; init; }
    public required CashierRef Cashier { get; init; }
    public required string Status { get; init; } // open|closed
    public required string OpenedAt { get; init; }
    public double OpeningFloat { get; init; }
    public string? OpenNote { get; init; }
    public IReadOnlyList<CashMovement> Movements { get; init; } = Array.Empty<CashMovement>();
    public string? ClosedAt { get; init; }
    public CashierRef? ClosedBy { get; init; }
    public double? CountedCash { get; init; }
    public string? CloseNote { get; init; }
    public CashReport? Report { get; init; }
    /// <summary>
    /// Excluded from System.Text.Json serialization, so Pending is not written out and reads back
    /// as false.
    /// </summary>
    [JsonIgnore]
    public bool Pending { get; init; }

    public bool IsOpen => Status == "open";

    /// <summary>The <see cref="CashShift"/> seen by the payment standard.</summary>
    public CashShift ToOrdersShift() => new(
        Id: Id,
        OwnerUid: Cashier.Sub,
        Cashier: Cashier.Name);
}
