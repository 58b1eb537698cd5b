namespace Garvora.Business.Orders;

using System.Threading;
using System.Threading.Tasks;

/// <summary>What the orders history reads for one location and one date window.</summary>
public interface IOrdersHistorySource
{
    HistoryWindow WindowFor(HistoryQuery q);
    /// <summary>
    /// Takes the query together with its window from WindowFor, plus a cursor string to continue
    /// from.
    /// </summary>
    Task<OrdersHistoryRepository.Loaded> LoadAsync(HistoryQuery q, HistoryWindow w, string cursor, CancellationToken ct = default);
}

public enum HistoryFailure { Offline, Session, Forbidden, Unavailable, Server, Rejected }
public enum HistoryRange { Today, Yesterday, D7, D30, D90 }
public enum HistoryStatusGroup { All, Done, Cancelled }
