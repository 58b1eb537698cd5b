/*
 * Builds a cell-by-cell stocktake reconciliation. Rows pairs each cell's contents in the start
 * snapshot with the quantities counted in that cell, and flags whether any event touched the cell
 * and whether it is closed. A row reports discrepancies only after it is done. Next walks the rows
 * cyclically to find the next unfinished cell. CloseCell and CarryOver produce count ops: zeros
 * for expected products that were never counted, and carry-zone copies of snapshot stock held
 * outside the scope or left unplaced. Iso formats the timestamps those ops carry.
 */
using Garvora.Tsd.Stocktake;

namespace Garvora.Tsd.Cells;

/// Каунт по зонам (orchestration layer).

public sealed record CellCountRow(string Code,
    IReadOnlyDictionary<string, double> Expected,
    IReadOnlyDictionary<string, double> Counted,
    /// >=1 событие в зоне за сессию.
    bool Started,
    bool Done)
{
    /// объединение ключей expected/counted в ordinal-порядке; фильтр |diff|>1e-9.
    public IReadOnlyList<(string ProductId, double Expected, double Counted)> Discrepancies =>
        Done
            ? Expected.Keys.Concat(Counted.Keys).Distinct().OrderBy(x => x, StringComparer.Ordinal)
                .Select(pid => (ProductId: pid, Expected: Expected.GetValueOrDefault(pid), Counted: Counted.GetValueOrDefault(pid)))
                .Where(x => Math.Abs(x.Expected - x.Counted) > 1e-9).ToList()
            : new();
    /// <summary>
    /// Both Done and an empty list are required, because Discrepancies is also empty for a row that
    /// is not done.
    /// </summary>
    public bool Matches => Done && Discrepancies.Count == 0;

    /// <summary>
    /// Compares the dictionaries by key and value instead of by reference. double.Equals treats NaN
    /// as equal to NaN.
    /// </summary>
    public bool Equals(CellCountRow? o) =>
        o is not null && Code == o.Code && Started == o.Started && Done == o.Done
        && Expected.Count == o.Expected.Count
        && Expected.All(kv => o.Expected.TryGetValue(kv.Key, out var v) && v.Equals(kv.Value))
        && Counted.Count == o.Counted.Count
        && Counted.All(kv => o.Counted.TryGetValue(kv.Key, out var v) && v.Equals(kv.Value));

    /// <summary>
    /// Only the dictionary sizes go into the hash, so equal rows get equal hashes. Rows that differ
    /// only in quantities will collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Code, Started, Done, Expected.Count, Counted.Count);
}

public static class CellCount
{
    /// Зона для перенесённых остатков (см. CarryOver).
    public const string CarryZone = "cells-keep";

    /// Порядок обхода зон: без дублей, по CellRoute.Comparer.
    public static IReadOnlyList<string> Ordered(IEnumerable<string> scope, CellsView view) =>
        scope.Distinct(StringComparer.Ordinal).OrderBy(x => x, CellRoute.Comparer(view.Cells)).ToList();

    /// Строки сверки: expected — содержимое ячейки по снапшоту, counted — посчитанное
    /// в ячейке, Started — было событие в зоне, Done — зона закрыта.
    public static IReadOnlyList<CellCountRow> Rows(
        IReadOnlyList<string> cells, CellsView start,
        IReadOnlyList<StCounted> counted, IEnumerable<StEvent> events, IReadOnlySet<string> closed)
    {
        // Events with no cell are ignored, so they never mark a row as started.
        var touched = events.Select(e => e.Cell).Where(c => c != null).ToHashSet(StringComparer.Ordinal);
        // Counted entries with a null cell belong to no row and never show up in Rows.
        var byCell = counted.Where(c => c.Cell != null).GroupBy(c => c.Cell!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        return cells.Select(code =>
        {
            var expected = new Dictionary<string, double>(StringComparer.Ordinal);
            // If the snapshot lists a product twice in one cell, the later quantity overwrites the
            // earlier one.
            foreach (var it in start.ItemsIn(code)) expected[it.ProductId] = it.Qty;
            var cnt = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var c in byCell.GetValueOrDefault(code) ?? new List<StCounted>())
                cnt[c.ProductId] = CellsMath.Round6(c.Qty);
            return new CellCountRow(code, expected, cnt, touched.Contains(code), closed.Contains(code));
        }).ToList();
    }

    /// Следующая по порядку clock-direction (с оборотом) невыполненная, отличная от текущей.
    public static string? Next(IReadOnlyList<CellCountRow> rows, string? current)
    {
        if (rows.Count == 0) return null;
        // i stays -1 when current is null or not found. The first step then lands on index 0.
        var i = -1;
        for (var j = 0; j < rows.Count; j++)
            if (rows[j].Code == current) { i = j; break; }
        for (var step = 1; step <= rows.Count; step++)
        {
            // The double modulo keeps the index non-negative. For example, with 3 rows and current
            // at index 2, steps 1 to 3 visit indexes 0, 1 and 2. Index 2 is skipped because it
            // equals current, so null comes back when current is the only unfinished row.
            var r = rows[((i + step) % rows.Count + rows.Count) % rows.Count];
            if (!r.Done && r.Code != current) return r.Code;
        }
        return null;
    }

    /// Закрытие зоны: для непосчитанных ожидаемых товаров — ops с qty=0.
    public static IReadOnlyList<StCountOp> CloseCell(CellCountRow row, string zone, string atIso, Func<string> newId) =>
        row.Expected.Keys.Where(pid => !row.Counted.ContainsKey(pid)).OrderBy(x => x, StringComparer.Ordinal)
            .Select(pid => new StCountOp(newId(), pid, 0, atIso, row.Code, zone, atIso)).ToList();

    /// Перенос остатков: для каждого посчитанного товара — ops на его остатки в ячейках
    /// вне скоупа и на неразмещённый остаток, кроме уже посчитанных пар (товар, ячейка).
    public static IReadOnlyList<StCountOp> CarryOver(
        IReadOnlySet<string> countedProducts, IReadOnlySet<string> scopeCells,
        CellsView start, IReadOnlyList<StCounted> existing, string startIso, Func<string> newId)
    {
        // A counted entry with no cell is keyed with an empty string, so it matches the unplaced
        // check below.
        var existingKeys = existing.Select(c => (c.ProductId, c.Cell ?? "")).ToHashSet();
        var ops = new List<StCountOp>();
        foreach (var pid in countedProducts.OrderBy(x => x, StringComparer.Ordinal))
        {
            // Cells inside the scope are skipped because they are counted there directly.
            // Quantities at or below 1e-9 produce no op.
            foreach (var (cell, qty) in (start.Placed.GetValueOrDefault(pid) ?? new Dictionary<string, double>())
                .OrderBy(kv => kv.Key, StringComparer.Ordinal))
                if (!scopeCells.Contains(cell) && qty > 1e-9
                    && !existingKeys.Contains((pid, cell)))
                    ops.Add(new StCountOp(newId(), pid, CellsMath.Round6(qty), startIso, cell, CarryZone, startIso));
            var un = start.UnplacedOf(pid);
            if (un > 1e-9 && !existingKeys.Contains((pid, "")))
                ops.Add(new StCountOp(newId(), pid, CellsMath.Round6(un), startIso, null, CarryZone, startIso));
        }
        return ops;
    }

    /// <summary>
    /// Converts Unix milliseconds to a UTC string with millisecond precision, using invariant
    /// culture. For example, 0 gives "1970-01-01T00:00:00.000Z".
    /// </summary>
    internal static string Iso(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
}
