using Garvora.Sync;

namespace Garvora.Sync;

/// <summary>
/// Invokes the callback when connectivity transitions from unavailable to available.
/// Restart periodic work on this event rather than consuming a single OS edge directly.
/// Only offline→online transitions; no spam. The raw edge carries wifi flap, captive
/// portal, and VPN-overlay noise, so bursts are coalesced and the callback is expected
/// to be cheap and idempotent.
/// </summary>
public sealed class NetworkTrigger : IDisposable
{
    private readonly object _lock = new();
    private readonly INetworkSignals _signals;

    private Action? _onAvailable;

    /// <summary><see langword="null"/> until the first check, so observing connectivity
    /// that is already up at start still fires once.</summary>
    private bool? _wasAvailable;

    /// <summary>Uses the system network signals unless stubbed in tests.</summary>
    public NetworkTrigger(INetworkSignals? signals = null)
    {
        // A null argument selects the process-wide source, so production callers pass nothing.
        _signals = signals ?? SystemNetworkSignals.Instance;
    }

    /// <summary>Begin observing transitions; the callback fires on each offline→online edge.</summary>
    public void Start(Action onAvailable)
    {
        lock (_lock)
        {
            _onAvailable = onAvailable;
            // Subscribing under the lock means a concurrent Stop cannot leave a handler attached
            // with a cleared callback.
            _signals.Changed += OnChanged;
        }
        // Checks once right away, outside the lock, so an already-online start fires without
        // waiting for an OS event.
        OnChanged();
    }

    /// <summary>Stop observing and clear the callback and edge state.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            _signals.Changed -= OnChanged;
            _onAvailable = null;
            // Resetting to null makes a later Start treat current connectivity as a first
            // observation and fire again.
            _wasAvailable = null;
        }
    }

    /// <summary>Alias for <see cref="Stop"/> for <c>using</c> disposal.</summary>
    public void Dispose() => Stop();

    private void OnChanged()
    {
        Action? fire = null;
        lock (_lock)
        {
            // Events raised after Stop, or before Start, are ignored.
            if (_onAvailable == null) return;
            bool now = _signals.IsAvailable;
            // A first observation while online fires once; edges fire
            // once; repeats (raw events while still online) fire nothing
            if (now && _wasAvailable != true)
                fire = _onAvailable;
            _wasAvailable = now;
        }
        // The callback runs outside the lock so it may call Start or Stop without deadlocking.
        fire?.Invoke();
    }
}
