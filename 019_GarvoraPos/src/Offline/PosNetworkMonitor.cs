/*
 * Keeps network availability in an observable cell. The constructor seeds the cell with one probe,
 * Start subscribes to change signals and re-probes on each one, and Stop or Dispose unsubscribes.
 * The lock makes repeated Start or Stop calls no-ops.
 */
using Garvora.Device;
using Garvora.Sync;

namespace Garvora.Pos.Offline;

public sealed class PosNetworkMonitor : IDisposable
{
    private readonly INetworkSignals _signals;
    private bool _started;
    private readonly object _lock = new();

    public StateCell<bool> Online { get; }

    public PosNetworkMonitor(INetworkSignals? signals = null)
    {
        _signals = signals ?? SystemNetworkSignals.Instance;
        Online = new StateCell<bool>(Probe());
    }

    public bool IsOnline() => Online.Value;

    public void Start()
    {
        lock (_lock)
        {
            if (_started) return;
            _started = true;
            _signals.Changed += OnChanged;
        }
        // Re-probing right after subscribing catches any change that happened before Start. This
        // call runs outside the lock.
        OnChanged();
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!_started) return;
            _started = false;
            _signals.Changed -= OnChanged;
        }
    }

    public void Dispose() => Stop();

    private void OnChanged() => Online.Value = Probe();

    /// <summary>
    /// If the availability check throws, the device counts as online.
    /// </summary>
    private bool Probe() { try { return _signals.IsAvailable; } catch { return true; } }
}
