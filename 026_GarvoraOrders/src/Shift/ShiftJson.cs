namespace Garvora.Orders.Shift;

/// <summary>One break of a shift, as the wire carries it.</summary>
public sealed record StaffShiftBreak(string Start = "", string? End = null);

/// <summary>One rota row/clocking shift, as the wire carries it.</summary>
public sealed record StaffShift
{
    /// <summary>
    /// Wire strings default to empty rather than null, so an absent field reads as "".
    /// </summary>
    public string Id { get; init; } = "";
    public string EmployeeSub { get; init; } = "";
    public string Date { get; init; } = "";
    public string? PlannedStart { get; init; }
    public string? PlannedEnd { get; init; }
    public string? ActualStart { get; init; }
    public string? ActualEnd { get; init; }
    public string? LocationId { get; init; }
    /// <summary>
    /// Never null; a shift without breaks carries an empty list.
    /// </summary>
    public IReadOnlyList<StaffShiftBreak> Breaks { get; init; } = [];
    public ShiftClockReview? ClockReview { get; init; }
}
