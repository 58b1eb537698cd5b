/*
 * Tracks UI-thread stalls by running a periodic UI timer only while the app is in the foreground.
 * On each tick it reports how far the time since the previous tick exceeded the period.
 * SetForeground starts and stops the timer, Tick measures, and Dispose stops it for good. All
 * three share the timer handle, the last timestamp and the disposed flag under one lock. The
 * timer's Dispose and the sink run outside the lock, and their exceptions are swallowed.
 */
using System.Threading;

namespace Garvora.Core.SupportDiag;

/// <summary>Ön plandayken UI zamanlayıcısıyla tıklar; beklenen periyodu aşan gecikmeyi sink'e verir.</summary>
public sealed class DiagUiHeartbeat : IDisposable
{
    public const int PeriodMs = 1000;

    private readonly Func<TimeSpan, Action, IDisposable> _startUiTimer;
    private readonly Action<double> _sink;
    private readonly TimeProvider _time;
    private readonly int _periodMs;
    private readonly Lock _lock = new();
    private IDisposable? _timer;
    private long? _last;
    private bool _disposed;

    public DiagUiHeartbeat(
        Func<TimeSpan, Action, IDisposable> startUiTimer,
        TimeProvider? time = null,
        Action<double>? sink = null,
        int periodMs = PeriodMs)
    {
        _startUiTimer = startUiTimer;
        _sink = sink ?? DiagJournal.UiLag;
        _time = time ?? TimeProvider.System;
        // Floor of 50 ms, e.g. a periodMs of 10 becomes 50.
        _periodMs = Math.Max(50, periodMs);
    }

    public bool Running { get { using (_lock.EnterScope()) return _timer != null; } }

    public void SetForeground(bool foreground)
    {
        IDisposable? toStop = null;
        using (_lock.EnterScope())
        {
            if (_disposed) return;
            if (foreground && _timer == null)
            {
                // Clearing the baseline makes the first tick after a restart report nothing, so
                // time spent in the background is not counted as lag.
                _last = null;
                try
                {
                    _timer = _startUiTimer(TimeSpan.FromMilliseconds(_periodMs), Tick);
                }
                catch (Exception)
                {
                    // A failed start leaves the heartbeat stopped; a later SetForeground(true)
                    // tries again.
                    _timer = null;
                }
            }
            else if (!foreground && _timer != null)
            {
                toStop = _timer;
                _timer = null;
                _last = null;
            }
        }
        try
        {
            // The old timer is disposed after the lock is released, so its Dispose runs without
            // holding the heartbeat's lock.
            toStop?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    public void Tick()
    {
        double? ms = null;
        using (_lock.EnterScope())
        {
            // Ticks after a stop or Dispose are ignored, which covers a timer that fires once more
            // after being stopped.
            if (_disposed || _timer == null) return;
            var now = _time.GetTimestamp();
            if (_last is { } last)
                ms = Math.Max(0, _time.GetElapsedTime(last, now).TotalMilliseconds - _periodMs);
            _last = now;
        }
        if (ms is not { } value) return;
        try
        {
            _sink(value);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Wraps a stop action as an IDisposable. The Interlocked exchange in Stopper runs the action
    /// at most once, even on repeated or concurrent Dispose.
    /// </summary>
    public static IDisposable OnDispose(Action stop) => new Stopper(stop);

    public void Dispose()
    {
        IDisposable? toStop;
        using (_lock.EnterScope())
        {
            // The flag is set first, so any later SetForeground or Tick returns at once.
            _disposed = true;
            toStop = _timer;
            _timer = null;
        }
        try
        {
            toStop?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    private sealed class Stopper : IDisposable
    {
        private Action? _stop;
        private int _done;
        public Stopper(Action stop) { _stop = stop; }
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) _stop!();
        }
    }
}
