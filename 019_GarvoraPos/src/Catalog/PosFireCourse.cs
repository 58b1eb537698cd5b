/*
 * Finds the lowest-numbered course that still has held lines, so those lines can be fired next.
 * OrderLines gives the lines to inspect: sent lines in draft mode, and none without a target
 * order. Next keeps held, non-cancelled, non-rejected, non-companion lines and takes their
 * distinct ids in that course.
 */
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Catalog;

/// Ближайший курс к подаче: номер курса и его позиции.
public sealed record PosNextCourse(int Course, IReadOnlyList<string> LineIds)
{
    public bool Equals(PosNextCourse? o)
        => o is not null && Course == o.Course && LineIds.SequenceEqual(o.LineIds);

    /// <summary>
    /// Hashes only the course and the line count, which stays consistent with the sequence-based
    /// Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Course, LineIds.Count);
}

public static class PosFireCourse
{
    static readonly HashSet<string> Dead = new(["cancelled", "rejected"], StringComparer.Ordinal);

        public static IReadOnlyList<TicketLine> OrderLines(TakingUi t)
        => t.TargetOrder is not null
            ? (t.DraftMode ? t.SentLines : t.Lines)
            : [];

    public static PosNextCourse? Next(IReadOnlyList<TicketLine> lines)
    {
        var held = lines
            .Where(l => l.Held
                                                && !Dead.Contains(l.WorkflowStatus) && !l.IsCompanion)
            .ToList();
        if (held.Count == 0) return null;

        // Example: held lines with courses null, 3 and 2 map to 1, 3 and 2, so course 1 is chosen.
        var course = held.Min(CourseOf);
        var ids = held.Where(l => CourseOf(l) == course).Select(l => l.LineId).Distinct().ToList();
        return new PosNextCourse(course, ids);
    }

    /// Курс строки; без курса или с непопожительным номером — первый.
    internal static int CourseOf(TicketLine l)
        => l.Course is int c && c > 0 ? c : 1;
}
