using Garvora.Sync;

namespace Garvora.Tsd.Picking;

/// Drains the picking outbox when the network comes back, and arms a timed retry after a failed drain.
/// The retry timer only runs while the network is available; without network the drain waits for the connectivity signal.
public sealed class PickingSync : IDisposable
{
  public const int RetryMs = 30_000;

  private readonly INetworkSignals _network;
  private readonly Func<Task<bool>> _drain;
  private readonly int _retryMs;
  private System.Threading.Timer? _retry;

  private bool _armed, _running, _disposed, _again;
  private readonly object _lock = new();

  public PickingSync(INetworkSignals network, Func<Task<bool>> drain, int retryMs = RetryMs)
  {
    _network = network;
    _drain = drain;
    _retryMs = retryMs;

    _network.Changed += OnNetwork;
  }

  /// True while the outbox is waiting for a successful drain.
  public bool Armed { get { lock (_lock) { return _armed; } } }

  /// An outbox item was added: try now if online, otherwise wait for the connectivity signal.
  public void Schedule() { lock (_lock) { if (_disposed) return; _armed = true; if (_running) _again = true; } if (_network.IsAvailable) _ = RunAsync(); }

  /// <summary>
  /// Only an armed outbox is drained on reconnect; a signal without pending work does nothing.
  /// </summary>
  private void OnNetwork() { if (_network.IsAvailable && Armed) _ = RunAsync(); }

  /// Reentrancy-guarded: one drain in flight at a time. A success clears Armed unless an item was scheduled during the drain; a failed or throwing drain starts the retry timer while the network is available.
  public async Task<bool> RunAsync()
  {
    // A second call while one drain runs returns false at once instead of queueing.
    lock (_lock) { if (_running || _disposed) return false; _running = true; _again = false; }

    var ok = false;
    var rerun = false;

    // The drain's result decides success; an exception leaves ok false and arms the retry like a
    // plain failure.
    try { ok = await _drain().ConfigureAwait(false); }
    catch (Exception) { /* counts as a failed drain */ }
    finally
    {
      lock (_lock)
      {
        _running = false;

        if (ok) { _armed = _again; rerun = _again && !_disposed; }
        // Offline failures start no timer; the connectivity signal restarts the drain instead.
        if (!ok && !_disposed && _network.IsAvailable)
        {
          _retry?.Dispose();
          // One-shot timer; each failure replaces the previous timer, so at most one retry is
          // pending.
          _retry = new(static s => _ = ((PickingSync)s!).RunAsync(), this, _retryMs, System.Threading.Timeout.Infinite);
        }
      }
    }

    if (rerun && _network.IsAvailable) _ = RunAsync();

    return ok;
  }

  /// <summary>
  /// Unsubscribing outside the lock keeps a handler from blocking on it while disposal runs.
  /// </summary>
  public void Dispose() { lock (_lock) { _disposed = true; _retry?.Dispose(); } _network.Changed -= OnNetwork; }
}
