using System.Collections.Generic;

namespace Garvora.Pos.DaySummary;

/// <summary>
/// the `/orders/summary` answer, opened up into typed values. nullable wire
/// fields arrive with their defaults already applied, so the page never
/// holds the absent/zero distinction.
/// </summary>
public sealed record DaySummaryResult
{
    /// <summary>the calendar day, `yyyy-MM-dd`.</summary>
    public required string Day { get; init; }
    /// <summary>
    /// any nonzero count among these three makes HasSales true, so a day with only refunds or
    /// prepayments still counts as active.
    /// </summary>
    public required DaySummaryCount Sales { get; init; }
    public required DaySummaryCount Refunds { get; init; }
    public required DaySummaryCount Prepayments { get; init; }
    /// <summary>Sales − Refunds, the cash-drawer total.</summary>
    public double Net { get; init; }
    /// <summary>Net ÷ Sales count, the drawer's own rule; null on no sales.</summary>
    public double? AvgCheck { get; init; }
    /// <summary>
    /// an absent tip total reads as 0, not as unknown.
    /// </summary>
    public double Tips { get; init; } = 0;
    /// <summary>0..23, the server zero-fills an empty hour.</summary>
    public required IReadOnlyList<DaySummaryHour> Hours { get; init; }
    /// <summary>the first of the largest hour; null on an empty day.</summary>
    public int? PeakHour { get; init; }
    public required IReadOnlyList<DaySummaryTopItem> Top { get; init; }
    /// <summary>`HH:mm`, null with no sale; locale formatting is the view's.</summary>
    public string? LastAt { get; init; }
    /// <summary>
    /// likewise, an absent pending count reads as 0.
    /// </summary>
    public int Pending { get; init; } = 0;
    /// <summary>ISO 4217; the device's currency, the money lines' one source.</summary>
    public string? Currency { get; init; }
    /// <summary>
    /// defaults to empty so ShowStaff can read Count without a null check; at location scope
    /// StaffLines alone still shows the breakdown even with no rows.
    /// </summary>
    public IReadOnlyList<DaySummaryStaffRow> Staff { get; init; } = [];
    /// <summary>extended staff rows are present.</summary>
    public bool StaffLines { get; init; } = false;

    /// <summary>
    /// whether the staff breakdown shows: at location scope with more than one
    /// staff row or extended lines, elsewhere only with extended lines and a row.
    /// </summary>
    public bool ShowStaff(DaySummaryScope scope) =>
        scope == DaySummaryScope.Location ? Staff.Count > 1 || StaffLines : StaffLines && Staff.Count > 0;

    /// <summary>true when any sale, refund or prepayment was counted.</summary>
    public bool HasSales => Sales.Count > 0 || Refunds.Count > 0 || Prepayments.Count > 0;
}

public sealed record DaySummaryAccess(bool CanLocation, bool HideMoney);
