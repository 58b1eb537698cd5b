using System.Collections.Generic;

namespace Garvora.Courier.Core;

/// <summary>
/// Per-order once-gate for finishing tracking after a cash-order close confirm.
/// Claims each order id exactly once so the tracking finish can't run twice;
/// <see cref="Reset"/> lets a later attempt claim it again.
/// </summary>
public sealed class TrackFinishGuard
{
    /// <summary>
    /// Ids stay claimed until Reset; nothing else removes them.
    /// </summary>
    private readonly HashSet<string> _done = [];
    private readonly object _lock = new();

    /// <summary>
    /// It claims the tracking-finish once per order. Returns true for the first caller only.
    /// </summary>
    public bool TryMarkFinished(string orderId)
    {
        lock (_lock)
        {
            // Add returns false for an id already present, so a second caller for the same order
            // gets false.
            return _done.Add(orderId);
        }
    }

    /// <summary>
    /// The courier left without a verdict, allow a retry of the tracking-finish next time.
    /// </summary>
    public void Reset(string orderId)
    {
        lock (_lock)
        {
            // Removing an id that was never claimed does nothing.
            _done.Remove(orderId);
        }
    }
}
