namespace Garvora.Tsd.Cells;

/// <summary>
/// Moves, merge by lineOpId, and the undo rule: only the part of a deposit
/// that has not been withdrawn again may be undone.
/// </summary>
public static class CellMoves
{
    /// <summary>Destination of a line in the given mode.</summary>
    public static string ToOf(bool putaway, CellLine l) => (putaway ? l.ToCell ?? l.Cell : l.ToCell) ?? "";

    /// <summary>Net moves per product|from|to, zero-net dropped.</summary>
    public static IReadOnlyList<CellMove> Of(bool putaway, IEnumerable<CellLine> lines)
    {
        var acc = new Dictionary<(string, string, string), double>();
        var order = new List<(string, string, string)>();
        foreach (var l in lines)
        {
            if (l.Rejected || l.ProductId == null) continue;
            var key = (l.ProductId, l.FromCell ?? "", ToOf(putaway, l));
            if (!acc.ContainsKey(key)) order.Add(key);
            // Rounded at each step so sums of fractional quantities do not drift.
            acc[key] = CellsMath.Round6(acc.GetValueOrDefault(key) + l.Qty);
        }
        // Keeps only positive net moves between different cells; output is ordered by product,
        // source and destination.
        return order.Where(k => acc[k] > 1e-9 && k.Item2 != k.Item3)
            .Select(k => new CellMove(k.Item1, k.Item2, k.Item3, acc[k]))
            .OrderBy(m => m.ProductId, StringComparer.Ordinal)
            .ThenBy(m => m.From, StringComparer.Ordinal).ThenBy(m => m.To, StringComparer.Ordinal)
            .ToList();
    }

    public static IReadOnlyList<CellLine> Merge(IReadOnlyList<CellLine> server, IReadOnlyList<CellLine> mine)
    {
        var byId = new Dictionary<string, CellLine>(StringComparer.Ordinal);
        foreach (var l in mine) byId[l.LineOpId] = l;
        // Server lines replace local ones with the same lineOpId and lose their pending and
        // rejected flags.
        foreach (var l in server) byId[l.LineOpId] = l with { Pending = false, Rejected = false };
        // Sorted by timestamp string, then by id, so the order is stable across merges.
        return byId.Values.OrderBy(l => l.At, StringComparer.Ordinal).ThenBy(l => l.LineOpId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The line to undo and what to send instead — deposits only, and only
    /// what it still holds.
    /// </summary>
    public static (CellLine Line, double Delta)? LastUndoable(bool putaway, IReadOnlyList<CellLine> mine)
    {
        var usable = mine.Where(l => !l.Rejected && l.ProductId != null).ToList();
        var given = new Dictionary<(string, string, string), double>();
        // Sums withdrawals per key as a positive amount; a withdrawal of -3 adds 3.
        foreach (var l in usable.Where(l => l.Qty < 0)) given[Key(l, putaway)] = given.GetValueOrDefault(Key(l, putaway)) - l.Qty;
        // Walks deposits newest first, so withdrawals are charged against the latest deposits
        // before older ones.
        foreach (var l in usable.Where(l => l.Qty > 0).OrderByDescending(l => l.At, StringComparer.Ordinal)
                     .ThenByDescending(l => l.LineOpId, StringComparer.Ordinal))
        {
            var have = given.GetValueOrDefault(Key(l, putaway));
            // A deposit fully covered by withdrawals is used up; the remainder is carried to older
            // deposits.
            if (have >= l.Qty - 1e-9) given[Key(l, putaway)] = have - l.Qty;
            else return (l, CellsMath.Round6(l.Qty - have));
        }
        return null;
    }

    /// <summary>A code sits in the cell when its deposits beat its withdrawals.</summary>
    public static bool HasCode(IEnumerable<CellLine> lines, string code) =>
        lines.Where(l => !l.Rejected && l.CodeList.Contains(code)).Sum(l => l.Qty > 0 ? 1 : -1) > 0;

    static (string, string, string) Key(CellLine l, bool putaway) => (l.ProductId!, l.FromCell ?? "", ToOf(putaway, l));
}
