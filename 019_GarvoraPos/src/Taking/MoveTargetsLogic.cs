using System.Globalization;
using System.Text.RegularExpressions;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;

namespace Garvora.Pos.Taking;

/// <summary>
/// Where an operator may MOVE a bill. The bill can go onto an open
/// SIBLING bill at the same location, labelled with its table, or onto
/// a free table. The source bill and bills with a source are excluded.
/// Only OPEN bills count.
/// </summary>
public sealed record MoveTargets(
    IReadOnlyList<MoveTarget.Order> OpenBills,
    IReadOnlyList<MoveTarget.Table> FreeTables);

public static partial class MoveTargetsLogic
{
    [GeneratedRegex("[0-9]+|[^0-9]+")]
    private static partial Regex Chunk();

    // Natural ordering: runs of digits compare as numbers, text as
    // lower-cased ordinal, null/blank first.
    public static IComparer<string?> Natural { get; } = Comparer<string?>.Create(CompareNatural);

    private static int CompareNatural(string? a, string? b)
    {
        // The regex matches every character, so joining the chunks back gives the trimmed,
        // lower-cased string.
        List<string> Split(string? s) =>
            [.. Chunk()
                .Matches((s ?? "").Trim().ToLowerInvariant())
                .Select(m => m.Value)];

        var ax = Split(a);
        var bx = Split(b);
        for (var i = 0; i < Math.Min(ax.Count, bx.Count); i++)
        {
            int cmp;
            // Comparing chunk by chunk keeps digit runs and text runs apart: one chunk that starts
            // with a digit is all digits, so "t2" against "t10" compares "2" with "10" as numbers.
            if (char.IsDigit(ax[i][0]) && char.IsDigit(bx[i][0]))
            {
                var an = ax[i].TrimStart('0');
                var bn = bx[i].TrimStart('0');
                // After leading zeros are stripped, a longer digit run is the larger number, so
                // runs of any length compare without overflow; "007" and "7" come out equal.
                cmp = an.Length != bn.Length ? an.Length.CompareTo(bn.Length) : string.CompareOrdinal(an, bn);
            }
            else
            {
                cmp = string.CompareOrdinal(ax[i], bx[i]);
            }

            if (cmp != 0) return cmp;
        }
        // When every shared chunk ties, the name with fewer chunks sorts first, and a null or
        // blank name has none, so it sorts before all others.
        return ax.Count.CompareTo(bx.Count);
    }

    /// <summary>
    /// The move targets of a source bill. These are the open sibling
    /// bills, labelled with their number and table, and the free tables.
    /// Both lists are in natural order.
    /// </summary>
    public static MoveTargets Targets(
        OrderSummary source,
        IEnumerable<OrderSummary> orders,
        IEnumerable<TableCode> tables)
    {
        var tableList = tables.ToList();
        // The other open bills at the source's location; those with a source are not targets,
        // but they still hold their tables.
        var otherOpen = orders.Where(o =>
            !string.Equals(o.OrderId, source.OrderId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(o.LocationId, source.LocationId, StringComparison.OrdinalIgnoreCase)
            && TableTransfer.IsOpen(o.Status)).ToList();
        var candidates = otherOpen.Where(o => string.IsNullOrWhiteSpace(o.Source)).ToList();

        // Open sibling bills, labelled by number with their table name.
        var tableName = new Dictionary<string, string>();
        // Keys are upper-cased so lookups ignore case. When ids repeat, the last table listed sets
        // the name.
        foreach (var t in tableList)
            tableName[t.Id.ToUpperInvariant()] = string.IsNullOrWhiteSpace(t.Name) ? t.Id : t.Name!;

        var openBills = candidates.Select(o =>
        {
            // A label comes from the bill's own table name, then the name of the table it points
            // at, then the raw table id; with no table it is just the number.
            var breakdown = string.IsNullOrWhiteSpace(o.QrCodeName)
                ? (o.QrCode == null ? null : tableName.GetValueOrDefault(o.QrCode.ToUpperInvariant()) ?? o.QrCode)
                : o.QrCodeName;
            var head = "#" + o.OrderNumber.ToString(CultureInfo.InvariantCulture);
            return new MoveTarget.Order(o.OrderId,
                string.IsNullOrWhiteSpace(breakdown) ? head : $"{head} · {breakdown}");
        })
            .OrderBy(b => b.Label, Natural)
            .ToList();

        // Tables held by another bill are busy. The bill's own table is
        // not a target either.
        var busy = otherOpen.Where(o => o.QrCode != null)
            .Select(o => o.QrCode!.ToUpperInvariant()).ToHashSet();

        // Only tables at the source's location count. DistinctBy keeps the first of each id in
        // input order.
        var freeTables = tableList
            .Where(t => string.Equals(t.LocationId, source.LocationId, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(t.Id, source.QrCode, StringComparison.OrdinalIgnoreCase)
                && !busy.Contains(t.Id.ToUpperInvariant()))
            // Several tables can share the same id/name: show each once.
            .DistinctBy(t => t.Id.ToUpperInvariant())
            .Select(t => new MoveTarget.Table(t.Id, string.IsNullOrWhiteSpace(t.Name) ? t.Id : t.Name!))
            .OrderBy(t => t.Name, Natural)
            .ToList();

        return new MoveTargets(openBills, freeTables);
    }
}
