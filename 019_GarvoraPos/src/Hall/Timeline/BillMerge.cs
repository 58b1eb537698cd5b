/*
 * Builds the choices for merging the current order with another open bill or moving it to a free
 * table. It then turns a chosen option into a source/target pair and a confirmation message.
 * Options takes its targets from MoveTargetsLogic, attaches the matching order summaries and
 * labels the current order. MergePair and PrecheckTarget return a result only for Pull or Push
 * with a bill, while ConfirmText also handles Move.
 */
using System.Globalization;

using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Hall.Timeline;

public sealed record BillMergeBill(OrderSummary Order, string Label, int Items, double Amount);

public sealed record BillMergeTable(string Id, string Name);

public sealed record BillMergeOptions(OrderSummary Current, string CurrentLabel, IReadOnlyList<BillMergeBill> Bills, IReadOnlyList<BillMergeTable> Tables);

public sealed record BillMergeChoice(BillMergeKind Kind, BillMergeBill Bill = null, BillMergeTable Table = null);

public static class BillMergePick
{
    public static BillMergeOptions Options(OrderSummary current, IEnumerable<OrderSummary> orders, IEnumerable<TableCode> tables)
    {
        var all = orders.ToList();
        var free = tables.ToList();
        var targets = MoveTargetsLogic.Targets(current, all, free);
        // Order ids are matched case-insensitively and the first order wins for a duplicate id;
        // open bills with no matching order are dropped.
        var byId = all.GroupBy(o => o.OrderId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var bills = targets.OpenBills.Where(b => byId.ContainsKey(b.OrderId))
            .Select(b => { var o = byId[b.OrderId]; return new BillMergeBill(o, b.Label, o.ItemsCount, o.TotalAmount); }).ToList();
        var freeTables = targets.FreeTables.Select(t => new BillMergeTable(t.Id, t.Name)).ToList();
        return new BillMergeOptions(current, Label(current, free), bills, freeTables);
    }

    /// <summary>
    /// Example: order 12 with no QrCodeName whose QrCode matches a table named "Terrace" gives "#12
    /// · Terrace"; with no name and no code it gives "#12".
    /// </summary>
    public static string Label(OrderSummary o, IEnumerable<TableCode> tables)
    {
        var number = "#" + o.OrderNumber.ToString(CultureInfo.InvariantCulture);
        var name = string.IsNullOrWhiteSpace(o.QrCodeName)
            ? o.QrCode is { } qr
                ? tables.FirstOrDefault(t => string.Equals(t.Id, qr, StringComparison.OrdinalIgnoreCase)) is { } table && !string.IsNullOrWhiteSpace(table.Name)
                    ? table.Name
                    : qr
                : null
            : o.QrCodeName;
        return string.IsNullOrWhiteSpace(name) ? number : number + " · " + name;
    }

    public static bool NeedsNetwork(BillMergeKind kind) => kind is BillMergeKind.Pull or BillMergeKind.Push;

    /// <summary>
    /// Pull merges the chosen bill into the current order, and Push merges the current order into
    /// the chosen bill; Move, a missing bill or a null choice gives null.
    /// </summary>
    public static (OrderSummary Source, OrderSummary Target, string TargetLabel)? MergePair(BillMergeOptions o, BillMergeChoice choice) => choice?.Kind switch
    {
        BillMergeKind.Pull when choice.Bill is { } b => (b.Order, o.Current, o.CurrentLabel),
        BillMergeKind.Push when choice.Bill is { } b => (o.Current, b.Order, b.Label),
        _ => null
    };

    public static OrderSummary PrecheckTarget(BillMergeOptions o, BillMergeChoice choice) => MergePair(o, choice)?.Target;

    public static string ConfirmText(PosHallTimelineTexts t, BillMergeOptions o, BillMergeChoice choice, Func<double, string> money)
    {
        // Pull reports the chosen bill's items and amount, while Push and Move report the current
        // order's. Any other choice gets an empty template and zeros.
        var (template, items, amount, withBill) = choice switch
        {
            { Kind: BillMergeKind.Pull, Bill: { } b } => (t.MergeConfirmPull, b.Items, b.Amount, o.CurrentLabel),
            { Kind: BillMergeKind.Push, Bill: { } b } => (t.MergeConfirmPush, o.Current.ItemsCount, o.Current.TotalAmount, b.Label),
            { Kind: BillMergeKind.Move, Table: { } g } => (t.MergeConfirmMove, o.Current.ItemsCount, o.Current.TotalAmount, g.Name),
            _ => ("", 0, 0, "")
        };
        // Placeholders are filled in this order: count, amount, then table.
        return PosHallTimelineTexts.Fill(PosHallTimelineTexts.Fill(PosHallTimelineTexts.Fill(template, "count", items.ToString(CultureInfo.InvariantCulture)), "amount", money(amount)), "table", withBill);
    }
}
