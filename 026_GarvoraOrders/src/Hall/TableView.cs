using Garvora.Core.Models;

namespace Garvora.Orders.Hall;

/// <summary>
/// One table/bar/room cell on the grid, with the orders joined on its code
/// (several when people share one table/room/bar).
/// </summary>
public sealed record TableView(
    string? CodeId, string? Name, string? LocationId,
    IReadOnlyList<OrderSummary> Orders, bool Mine)
{
    /// <summary>
    /// The first order stands for the tile when several share it.
    /// </summary>
    public OrderSummary? Order => Orders.Count > 0 ? Orders[0] : null;
    public bool Occupied => Orders.Count > 0;
    public double TotalAmount => Orders.Sum(o => o.TotalAmount);
    public int ReadyCount => Orders.Sum(TablesLogic.ReadyItemCount);

    /// <summary>
    /// Several orders on one tile collapse to the single most urgent status.
    /// </summary>
    public string Status => TablesLogic.MostUrgentOrderStatus(Orders);

    public OrderSummary? CallOrder => Orders.FirstOrDefault(o => o.WaiterCallActive);

    /// <summary>The session start — the earliest active start.</summary>
    public string? SessionStart =>
        Orders.Select(o => o.SessionStart ?? o.UpdatedAt)
              .Where(s => s is not null)
              .Min(StringComparer.Ordinal);
}
