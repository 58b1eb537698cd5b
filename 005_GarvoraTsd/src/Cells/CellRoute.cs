using System.Globalization;

namespace Garvora.Tsd.Cells;

/// <summary>
/// Segment-smart ordering for cell codes:
/// <c>WH-01.1-9</c> before <c>WH-01.1-10</c>, unlike a plain string sort. Numeric
/// segments compare by value; everything else compares case-insensitively, and ties
/// fall back to ordinal comparison so the order is total.
/// </summary>
public static class CellRoute
{
    private static string[] Parts(string code) =>
        code.Split(new[] { '-', '.', '_' });

    public static int CompareCodes(string a, string b)
    {
        var p = Parts(a);
        var q = Parts(b);
        for (int i = 0; i < Math.Min(p.Length, q.Length); i++)
        {
            // Only when both segments parse as long do they compare by value: "9" sorts before
            // "10", and "01" equals "1". A segment too long for long falls back to text.
            int c = long.TryParse(p[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var x) &&
                    long.TryParse(q[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var y)
                ? x.CompareTo(y)
                : string.Compare(p[i], q[i], StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
        }
        // When all shared segments tie, the code with fewer segments comes first.
        int len = p.Length.CompareTo(q.Length);
        // The ordinal tie-break keeps "01" and "1" distinct, so the order stays total.
        return len != 0 ? len : string.CompareOrdinal(a, b);
    }

    /// <summary>Orders by the cached cells' <c>routeOrder</c> (unknown last), then
    /// by code.</summary>
    public static IComparer<string> Comparer(IReadOnlyDictionary<string, CellInfo> cells) =>
        Comparer<string>.Create((a, b) =>
        {
            // Codes missing from the cache, or without a route order, get int.MaxValue and sort
            // after every routed cell, then by code among themselves.
            int ra = cells.GetValueOrDefault(a)?.RouteOrder ?? int.MaxValue;
            int rb = cells.GetValueOrDefault(b)?.RouteOrder ?? int.MaxValue;
            return ra == rb ? CompareCodes(a, b) : ra.CompareTo(rb);
        });
}
