using Garvora.Core.Models;
using Garvora.Orders.Logic;

namespace Garvora.Pos.Taking;

/// <summary>
/// The open bills, grouped by kind for triage, filtered and ordered for the
/// bill list.
///
/// Pure: no I/O. The kind of a bill is read from <c>OrderType</c> and
/// <c>Source</c> (<see cref="BillScanCode.KindOf"/>).
/// </summary>
public static class PosOpenBills
{
    /// <summary>The bucket of one bill (<see cref="BillScanCode.KindOf"/>).</summary>
    public static OpenBillKind KindOf(OrderSummary o) => BillScanCode.KindOf(o.OrderType, o.Source);

    /// <summary>
    /// Per-kind counts, in enum order and only the kinds that are present, so
    /// the strip draws no empty chip.
    /// </summary>
    public static IReadOnlyList<(OpenBillKind Kind, int Count)> Kinds(IEnumerable<OrderSummary> bills)
    {
        // Counting once here lets the chip list below look each kind up without a second pass. An
        // empty input yields an empty list.
        var counts = bills.GroupBy(KindOf).ToDictionary(g => g.Key, g => g.Count());
        // Walking the enum rather than the groups keeps chips in a fixed order, whatever order the
        // bills arrive in.
        return Enum.GetValues<OpenBillKind>()
            .Where(counts.ContainsKey)
            .Select(k => (k, counts[k]))
            .ToList();
    }

    /// <summary>
    /// The filter that is actually in force. When no bill of the chosen kind is
    /// left, it resets to <b>all</b> (<c>null</c>) rather than showing an empty
    /// list behind a stale chip.
    /// </summary>
    public static OpenBillKind? EffectiveKind(IEnumerable<OrderSummary> bills, OpenBillKind? kind) =>
        kind is { } k && bills.Any(o => KindOf(o) == k) ? k : null;

    /// <summary>
    /// The bills to show and their order: the effective filter, then oldest
    /// <c>SessionStart</c> (or <c>UpdatedAt</c>) first
    /// (<see cref="PosStaleBills.ParseMs"/>). A stamp that does not parse sorts
    /// last.
    /// </summary>
    public static IReadOnlyList<OrderSummary> Rows(IReadOnlyList<OrderSummary> bills, OpenBillKind? kind)
    {
        // A filter whose kind has no bills left falls back to null, and null lets every bill
        // through the Where below.
        var k = EffectiveKind(bills, kind);
        return bills
            .Where(o => k is not { } kk || KindOf(o) == kk)
            .OrderBy(o => PosStaleBills.ParseMs(o.SessionStart ?? o.UpdatedAt) ?? long.MaxValue)
            .ToList();
    }
}
