using System.Text.Json.Serialization;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/** Agregacija jedne grupe donacija — Count & Total po fondu. */
public sealed record DonationFundAgg(
    string? Name = null,
    int Count = 0,
    double Total = 0);

/** Sub-agregat donacija u smeni, grupisan po fondu. */
public sealed record DonationsReportAgg(
    int Count = 0,
    double Total = 0,
    IReadOnlyDictionary<string, DonationFundAgg>? ByFund = null);

/** Sub-agregat zaokruživanja gotovine (naniže, naviše i ukupno). */
public sealed record CashRoundingReportAgg(
    int Count = 0,
    double Down = 0,
    double Up = 0,
    double Total = 0);

/** Zapis jedne smene blagajne. */
public sealed record CashShiftRecord
{
    public required string Id { get; init; }
    public string? OpId { get; init; }
    public required string LocationId { get; init; }
    public string? OwnerUid { get; init; }
    /// <summary>
    /// Required, and its Sub and Name are what the Pay modal shift receives.
    /// </summary>
    public required CashierRef Cashier { get; init; }
    public required string Status { get; init; }
    public required string OpenedAt { get; init; }
    public double OpeningFloat { get; init; }
    public string? OpenNote { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a shift created or deserialized without movements has an
    /// empty list rather than null.
    /// </summary>
    public IReadOnlyList<CashMovement> Movements { get; init; } = System.Array.Empty<CashMovement>();
    public string? ClosedAt { get; init; }
    public CashierRef? ClosedBy { get; init; }
    /// <summary>
    /// Null means no closing count was entered, which is different from a count of zero.
    /// </summary>
    public double? CountedCash { get; init; }
    public string? CloseNote { get; init; }
    public CashReport? Report { get; init; }

    /// Isključivo lokalno — nikad ne ide u JSON payload.
    [JsonIgnore]
    public bool Pending { get; init; }

    /// <summary>
    /// Only an exact, case-sensitive "open" counts as open; any other Status value means closed.
    /// </summary>
    public bool IsOpen => Status == "open";

    /// <summary>Adapter → <see cref="Garvora.Orders.Pay.CashShift"/> za Pay modal.</summary>
    public Garvora.Orders.Pay.CashShift ToOrdersShift() =>
        new(Id, Cashier.Sub, Cashier.Name);
}

/// <summary>Smena zajedno sa izveštajem; Provisional označava privremeni izveštaj.</summary>
public sealed record ShiftWithReport(CashShiftRecord Shift, CashReport Report, bool Provisional = false);

/// <summary>
/// Jedan red slip-a: labela, vrednost i da li se ispisuje podebljano.
/// </summary>
public sealed record SlipRow(string Label, string Value, bool Bold = false);
