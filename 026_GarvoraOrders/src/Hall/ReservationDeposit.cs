/*
 * Describes a reservation's deposit as a small mutable JSON-mapped record, following the same
 * field-backed, copy-constructor pattern as Reservation.
 */
using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>
/// Deposit attached to a reservation.
/// </summary>
public sealed record ReservationDeposit : WireModel
{
    private int _amountMinor;
    private string _currency;
    /// <summary>
    /// This is null when the key is absent, and as a double it keeps fractional hours such as 1.5.
    /// </summary>
    private double? _freeCancelHours;

    [JsonPropertyName("amountMinor")]
    public int AmountMinor { get => _amountMinor; set => _amountMinor = value; }

    [JsonPropertyName("currency")]
    public string Currency { get => _currency; set => _currency = value; }

    [JsonPropertyName("freeCancelHours")]
    public double? FreeCancelHours { get => _freeCancelHours; set => _freeCancelHours = value; }

    private ReservationDeposit(ReservationDeposit original) : base(original)
    {
        _amountMinor = original._amountMinor;
        _currency = original._currency;
        _freeCancelHours = original._freeCancelHours;
    }

    /// <summary>
    /// AmountMinor starts at 0 and FreeCancelHours at null, so Currency is the only field given a
    /// start value.
    /// </summary>
    public ReservationDeposit()
    {
        _currency = "";
    }
}
