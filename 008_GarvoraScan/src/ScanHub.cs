using System.Collections.Concurrent;
using Garvora.Scan.Classify;

namespace Garvora.Scan;

/// <summary>
/// Central dispatcher. Fans each scan out to all observers. <see cref="Claim"/>
/// gives the most recent modal consumer last-wins exclusive delivery.
/// Hardware sources all Attach() here.
/// </summary>
public sealed class ScanHub
{
    private readonly object _lock = new();
    private readonly List<Action<ScanEvent>> _observers = new();
    private readonly List<Holder> _claims = new();
    private readonly List<IScanSource> _sources = new();
    private readonly Func<long> _clock;

    public ScanHub(long dedupWindowMs = 0, string? deviceId = null, Func<long>? clock = null)
    {
        Deduper = new ScanDeduper(dedupWindowMs);
        DeviceId = deviceId;
        _clock = clock ?? ScanEvent.NowMs;
    }

    public ScanDeduper Deduper { get; }
    public string? DeviceId { get; set; }

    /// <summary>
    /// Fires when no Claim handler took the scan.
    /// </summary>
    public event Action<ScanEvent>? Unclaimed;

    public IDisposable Subscribe(Action<ScanEvent> observer)
    {
        lock (_lock) _observers.Add(observer);
        return new Unsub(() => { lock (_lock) _observers.Remove(observer); });
    }

    /// <summary>Modal claim. The most recently started consumer wins.</summary>
    public IDisposable Claim(Action<ScanEvent> consumer)
    {
        var h = new Holder(consumer);
        lock (_lock) _claims.Add(h);
        // Removal is by Holder, so the same delegate claimed twice loses only this claim.
        return new Unsub(() => { lock (_lock) _claims.Remove(h); });
    }

    public bool HasConsumer { get { lock (_lock) return _claims.Count > 0; } }

    /// <summary>Dispatch to observers + claimant. Returns false if deduped away.</summary>
    public bool Publish(ScanEvent e)
    {
        // The hub's DeviceId is stamped only on events that carry none.
        if (e.DeviceId == null && DeviceId != null) e = e with { DeviceId = DeviceId };

        Action<ScanEvent>[] obs;
        Action<ScanEvent>? claim;
        lock (_lock)
        {
            // Dedup runs inside the lock because the deduper's dictionary has no locking of its
            // own.
            if (!Deduper.Accept(e)) return false;
            // Snapshots let handlers run outside the lock, so they can subscribe, claim or dispose
            // during delivery.
            obs = _observers.ToArray();
            // Only the newest claim receives scans. Disposing it hands delivery back to the
            // previous one still held.
            claim = _claims.Count > 0 ? _claims[^1].Consumer : null;
        }

        foreach (var o in obs) o(e);
        if (claim != null) claim(e);
        else Unclaimed?.Invoke(e);
        return true;
    }

    /// <summary>Manual keyboard entry. Always delivered; never deduped.</summary>
    public bool SubmitManual(string raw) =>
        Publish(new ScanEvent(raw, null, ScanSource.Manual, _clock()) { Via = "manual" });

    // ---------- source wiring ----------

    /// <summary>Start a source and route its output here.</summary>
    public void Attach(IScanSource source)
    {
        // A source attached twice is started once.
        lock (_lock) { if (_sources.Contains(source)) return; _sources.Add(source); }
        source.Start(e => Publish(e));
    }

    public void Detach(IScanSource source)
    {
        bool was;
        lock (_lock) was = _sources.Remove(source);
        if (was) source.Stop();
    }

    public void DetachAll()
    {
        IScanSource[] s;
        lock (_lock) { s = _sources.ToArray(); _sources.Clear(); }
        foreach (var x in s) x.Stop();
    }

    // ---------- plumbing ----------

    private sealed class Holder
    {
        public Holder(Action<ScanEvent> consumer) { Consumer = consumer; }
        public Action<ScanEvent> Consumer { get; }
    }

    private sealed class Unsub : IDisposable
    {
        private Action? _dispose;
        public Unsub(Action dispose) { _dispose = dispose; }
        /// <summary>
        /// Repeated Dispose calls run the removal only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
