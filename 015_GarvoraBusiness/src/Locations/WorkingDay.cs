/*
 * Opening-hours records for a day; days compare equal only when their periods match in order.
 */
namespace Garvora.Business.Locations;

public sealed record WorkingPeriod(string Open = "09:00", string Close = "22:00");

public sealed record WorkingDay(IReadOnlyList<WorkingPeriod> Periods, bool Closed = false)
{
    public bool Equals(WorkingDay? other) =>
        other is not null
        && Closed == other.Closed
        && Periods.SequenceEqual(other.Periods);

    /// <summary>
    /// Hashing Count agrees with Equals, since sequence-equal lists have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Closed, Periods.Count);
}
