using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;

namespace Garvora.Orders.Bill;

/// <summary>
/// One candidate destination for the transfer picker: the table (its
/// id + display name) and whether an open order is already at it.
/// </summary>
public sealed record TransferCandidate(string CodeId, string Name, bool Busy);

public static class TransferLogic
{
    /// <summary>
    /// Candidate tables for the picker: the tables at the order's
    /// location, excluding the order's own, ordered free-tables-first then by
    /// name. <c>Busy</c> is derived from <paramref name="orders"/> — only open
    /// orders reserve a table.
    /// </summary>
    public static IReadOnlyList<TransferCandidate> Candidates(OrderSummary order,
        IEnumerable<TableCode> tables, IEnumerable<OrderSummary> orders)
    {
        // Busy tables are keyed uppercased so the lookup below matches regardless of case; the
        // order itself is excluded so its own table never counts against it.
        var busy = orders
            .Where(o => o.OrderId != order.OrderId && TableTransfer.IsOpen(o.Status) &&
                        !string.IsNullOrWhiteSpace(o.QrCode))
            .Select(o => o.QrCode!.ToUpperInvariant()).ToHashSet();
        // Tables with the same id in different case collapse to one candidate, and a blank name
        // falls back to the id.
        return tables
            .Where(t => string.Equals(t.LocationId, order.LocationId, StringComparison.OrdinalIgnoreCase))
            .Where(t => !string.Equals(t.Id, order.QrCode, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(t => t.Id.ToUpperInvariant())
            .Select(t => new TransferCandidate(t.Id,
                string.IsNullOrWhiteSpace(t.Name) ? t.Id : t.Name,
                busy.Contains(t.Id.ToUpperInvariant())))
            .OrderBy(c => c.Busy).ThenBy(c => c.Name, Comparer<string>.Create(TablesLogic.NaturalCompare))
            .ToList();
    }

    /// <summary>
    /// <see cref="TableTransfer"/> blocked-reason → its string key.
    /// </summary>
    public static string BlockKey(TransferBlockReason reason) => reason switch
    {
        TransferBlockReason.Terminal => "BlockTerminal",
        TransferBlockReason.Paid => "BlockPaid",
        TransferBlockReason.Aggregator => "BlockAggregator",
        TransferBlockReason.NoTable => "BlockNoTable",
        TransferBlockReason.SameTable => "BlockSameTable",
        _ => "BlockOtherLocation",
    };
}
