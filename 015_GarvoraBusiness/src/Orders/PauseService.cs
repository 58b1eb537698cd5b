namespace Garvora.Business.Orders;

using System.Threading;
using System.Threading.Tasks;

/// <summary>Reads and sets one location's orders pause state.</summary>
public interface IStorePauseApi
{
    Task<StorePauseState> ReadAsync(string locationId, CancellationToken ct = default);
    /// <summary>
    /// Returns the state after the write, so the card can show it without a second read.
    /// </summary>
    Task<StorePauseState> SetAsync(PauseRequest req, CancellationToken ct = default);
}

/// <summary>Why a write didn't land — the card turns it into a line.</summary>
public enum PauseFailure { Offline, Session, Forbidden, Unavailable, Server, Rejected }
