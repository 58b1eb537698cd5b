
/*
 * Holds the figures of one shift close as an immutable record set through init properties:
 * identity and times, per-method totals with card totals split by terminal, gross counters, and
 * cash-drawer legs. Most string and aggregate members start as empty strings or zero aggregates,
 * so those fields are non-null even when left unset.
 */
namespace Garvora.Pos.Money;

/// <summary>
/// The result of a shift close — valid for blind close, useful on one device.
/// </summary>
public sealed record CashReport
{
    public string ShiftId { get; init; } = "";
    public string LocationId { get; init; } = "";
    public CashierRef Cashier { get; init; } = new("", null);
    public string OpenedAt { get; init; } = "";
    public string? ClosedAt { get; init; }
    public string GeneratedAt { get; init; } = "";
    public double OpeningFloat { get; init; }

    // per method
    public MethodAgg Cash { get; init; } = new(0, 0);
    public MethodAgg Card { get; init; } = new(0, 0);
    /// <summary>
    /// Keyed by a string per terminal; it starts as an empty dictionary rather than null, so it can
    /// be enumerated without a null check.
    /// </summary>
    public IReadOnlyDictionary<string, MethodAgg> CardByTerminal { get; init; } =
        new Dictionary<string, MethodAgg>();
    public MethodAgg Other { get; init; } = new(0, 0);

    // gross counters
    public double GrossSales { get; init; }
    public int OrdersCount { get; init; }
    public MethodAgg Tips { get; init; }
    public MethodAgg ServiceCharge { get; init; }
    public MethodAgg Companion { get; init; }
    public MethodAgg Tax { get; init; }

    // discrepancy — absent when Blind = true
    public bool Blind { get; init; }

    // cash-drawer legs
    public double PayIn { get; init; }
    public double PayOut { get; init; }
    public double Drops { get; init; }
    public double ExpectedCash { get; init; }
    /// <summary>
    /// Nullable, unlike ExpectedCash, so a report can carry the expected amount while CountedCash
    /// and Discrepancy stay null.
    /// </summary>
    public double? CountedCash { get; init; }
    public double? Discrepancy { get; init; }
    public CashRoundingReportAgg? CashRounding { get; init; }
    public DonationsReportAgg? Donations { get; init; }
}
