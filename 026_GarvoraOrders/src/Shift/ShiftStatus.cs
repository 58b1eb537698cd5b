/*
 * A staff member's shift state, which is one of three cases: not started, on shift, or on break.
 */
namespace Garvora.Orders.Shift;

public abstract record ShiftStatus
{
    /// <summary>
    /// The private constructor lets only the nested records derive from this type, so the set of
    /// cases stays closed.
    /// </summary>
    private ShiftStatus() { }

    public sealed record NotStarted : ShiftStatus;

    public sealed record OnShift(StaffShift Shift, DateTimeOffset Since, bool Forgotten) : ShiftStatus;

    public sealed record OnBreak(StaffShift Shift, DateTimeOffset Since, DateTimeOffset BreakSince) : ShiftStatus;
}
