/*
 * Defines the fifteen scan-event classes and translates each one to and from its kebab-case wire
 * string through a single table of pairs, which also fixes the order of All.
 */
namespace Garvora.Tsd
{
    /// <summary>
    /// Closed enum of the scan-event classes; each has a kebab-case wire
    /// value in <see cref="TsdScanEventClasses"/>.
    /// </summary>
    public enum TsdScanEventClass
    {
        Ok, Duplicate, NotFound, Extra, OverPlan,
        MarkingWrong, MarkingTaken, MarkingIncomplete,
        CellWrong, CellRequired, BatchRequired, Expired, Fefo, Blocked, Warning,
    }

    public static class TsdScanEventClasses
    {
        /// <summary>
        /// Wire and FromWire both search this array linearly. Wire uses First, so a member without
        /// a pair here would throw InvalidOperationException.
        /// </summary>
        private static readonly (TsdScanEventClass C, string Wire)[] Pairs = new[]
        {
            (TsdScanEventClass.Ok, "ok"),
            (TsdScanEventClass.Duplicate, "duplicate"),
            (TsdScanEventClass.NotFound, "not-found"),
            (TsdScanEventClass.Extra, "extra"),
            (TsdScanEventClass.OverPlan, "over-plan"),
            (TsdScanEventClass.MarkingWrong, "marking-wrong"),
            (TsdScanEventClass.MarkingTaken, "marking-taken"),
            (TsdScanEventClass.MarkingIncomplete, "marking-incomplete"),
            (TsdScanEventClass.CellWrong, "cell-wrong"),
            (TsdScanEventClass.CellRequired, "cell-required"),
            (TsdScanEventClass.BatchRequired, "batch-required"),
            (TsdScanEventClass.Expired, "expired"),
            (TsdScanEventClass.Fefo, "fefo"),
            (TsdScanEventClass.Blocked, "blocked"),
            (TsdScanEventClass.Warning, "warning"),
        };

        /// <summary>
        /// Built once from the table, so All follows the pair order rather than the enum's numeric
        /// values.
        /// </summary>
        public static IReadOnlyList<TsdScanEventClass> All { get; } =
            Pairs.Select(p => p.C).ToArray();

        /// <summary>Kebab-case wire value.</summary>
        public static string Wire(this TsdScanEventClass c) => Pairs.First(p => p.C == c).Wire;

        /// <summary>
        /// Matching is ordinal and case-sensitive, so "OK" or "not_found" return null, as does a
        /// null argument. Unknown text never throws.
        /// </summary>
        public static TsdScanEventClass? FromWire(string s)
        {
            foreach (var (c, wire) in Pairs)
                if (wire == s) return c;
            return null;
        }
    }
}
