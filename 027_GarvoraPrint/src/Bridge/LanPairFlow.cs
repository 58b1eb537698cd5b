/*
 * Runs LAN pairing for a saved pair of type T as one immutable state record guarded by a lock.
 * Start probes the host for TLS and either offers the presented fingerprint for the user to check
 * or records an error. Confirm then runs the injected pairer and either saves the pair or maps the
 * outcome to an error. Each transition is written under the gate, and StateChanged is raised after
 * the lock is released. A shared certificate watch puts CertChanged into the state only when the
 * reported pinned fingerprint matches the saved pair; a successful pairing and Reset clear that
 * watch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Print.Bridge;

/// <summary>
/// Shared LAN pairing state machine.
/// States: idle → probe → confirm → busy → done|error. No UI framework dependency.
/// </summary>
public sealed class LanPairFlow<T> : IDisposable where T : class
{
    private readonly Func<T?> _current;
    private readonly Func<T, string> _fingerprintOf;
    private readonly Action<T> _save;
    /// <summary>
    /// The pairer's arguments are host, port, pin and fingerprint, in the same order as the call in
    /// Confirm.
    /// </summary>
    private readonly Func<string, int, string, string, Task<LanPairOutcome<T>>> _pairer;
    private readonly Func<string, int, Task<LanProbe>> _probe;
    private readonly LanCertWatch _watch;
    private readonly object _gate = new();
    private LanPairState _state = new LanPairState(false, null, null, null);

    public LanPairFlow(
        Func<T?> current,
        Func<T, string> fingerprintOf,
        Action<T> save,
        Func<string, int, string, string, Task<LanPairOutcome<T>>> pairer,
        Func<string, int, Task<LanProbe>>? probe = null,
        LanCertWatch? watch = null)
    {
        _current = current;
        _fingerprintOf = fingerprintOf;
        _save = save;
        _pairer = pairer;
        _probe = probe ?? ((h, p) => LanTls.ProbeAsync(h, p, 4000, CancellationToken.None));
        _watch = watch ?? LanCertWatch.Default;
        // Subscribes first and then replays the current report, so a change reported before this
        // flow was built is still surfaced.
        _watch.ChangedEvent += OnCertChanged;
        OnCertChanged(_watch.Changed);
    }

    public LanPairState State
    {
        get { lock (_gate) return _state; }
    }

    /// <summary>Raised after every state transition.</summary>
    public event Action<LanPairState>? StateChanged;

    /// <summary>
    /// fn is applied inside the lock so that concurrent transitions cannot overwrite each other,
    /// while handlers run without holding the gate.
    /// </summary>
    private void Update(Func<LanPairState, LanPairState> fn)
    {
        LanPairState next;
        lock (_gate)
        {
            next = fn(_state);
            _state = next;
        }
        StateChanged?.Invoke(next);
    }

    private void OnCertChanged(LanCertChange? ch)
    {
        // A cleared report (null) or one for another pinned certificate leaves the state
        // unchanged.
        if (ch is null || !IsOurs(ch)) return;
        Update(s => s with { CertChanged = ch });
    }

    private bool IsOurs(LanCertChange ch)
    {
        var saved = _current();
        var fp = saved is null ? null : _fingerprintOf(saved);
        // Matching ignores case: with a saved fingerprint "AB:CD", a report pinned as "ab:cd"
        // counts as ours. With no saved pair nothing matches.
        return fp is not null && string.Equals(ch.Pinned, fp, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Probe then move to confirm. Ignored while a pairing is already running.</summary>
    public Task Start(string host, int port, string pin)
    {
        lock (_gate)
        {
            // The Busy check and the Busy set happen in one lock, so two overlapping Start calls
            // cannot both probe.
            if (_state.Busy) return Task.CompletedTask; // a pairing is already running
            _state = _state with { Busy = true, Error = null, Confirm = null };
        }
        StateChanged?.Invoke(State);

        var h = host.Trim();
        return Task.Run(async () =>
        {
            LanProbe? probe;
            try { probe = await _probe(h, port).ConfigureAwait(false); }
            catch (Exception ex) { probe = new LanProbe.NoSecure(ex.Message); }

            if (probe is LanProbe.Tls tls)
            {
                Update(s => s with
                {
                    Busy = false,
                    Confirm = new LanPairPending(h, port, pin, tls.Fingerprint.ToUpperInvariant()),
                });
                return;
            }
            var err = probe switch
            {
                LanProbe.PlainHttpOnly => LanPairError.OldBridge,
                LanProbe.Unreachable => LanPairError.Unreachable,
                _ => LanPairError.NoSecure
            };
            Update(s => s with { Busy = false, Error = err });
        });
    }

    /// <summary>User compared the fingerprint. <c>true</c> → pair; <c>false</c> → rejected.</summary>
    public Task Confirm(bool matches)
    {
        LanPairPending pending;
        lock (_gate)
        {
            var p = _state.Confirm;
            // Calling Confirm with no pending fingerprint does nothing.
            if (p is null) return Task.CompletedTask;
            pending = p;
            _state = matches
                ? _state with { Busy = true, Confirm = null, Error = null }
                : _state with { Confirm = null, Error = LanPairError.FpRejected };
        }
        StateChanged?.Invoke(State);
        if (!matches) return Task.CompletedTask; // user rejected: the pin stays untouched

        return Task.Run(async () =>
        {
            LanPairOutcome<T> outcome;
            try { outcome = await _pairer(pending.Host, pending.Port, pending.Pin, pending.Fingerprint).ConfigureAwait(false); }
            catch (Exception ex) { outcome = new LanPairOutcome<T>.Failed(ex.Message); }

            switch (outcome)
            {
                case LanPairOutcome<T>.Success ok:
                    var next = _watch.Changed;
                    // This is computed before _save because IsOurs reads the saved pair through
                    // _current, and after saving that may be the new pair.
                    var hadSaved = State.CertChanged is not null || (next is not null && IsOurs(next));
                    _save(ok.Pair);
                    if (hadSaved) _watch.Clear();
                    Update(_ => new LanPairState(false, null, null, null));
                    break;
                case LanPairOutcome<T>.FingerprintChanged fpc:
                    // The pending request is kept with the newly presented fingerprint, so the
                    // user can compare it and confirm again.
                    Update(s => s with
                    {
                        Busy = false,
                        Error = LanPairError.FpChanged,
                        Confirm = pending with { Fingerprint = fpc.Presented.ToUpperInvariant() },
                    });
                    break;
                case LanPairOutcome<T>.EchoMismatch em:
                    // The pending request is dropped, and TokenLeft chooses between the two echo
                    // errors.
                    Update(s => s with
                    {
                        Busy = false,
                        Confirm = null,
                        Error = em.TokenLeft ? LanPairError.FpEchoLeft : LanPairError.FpEchoAbandoned,
                    });
                    break;
                case LanPairOutcome<T>.InvalidPin:
                    Update(s => s with { Busy = false, Error = LanPairError.InvalidPin });
                    break;
                case LanPairOutcome<T>.RateLimited:
                    Update(s => s with { Busy = false, Error = LanPairError.RateLimited });
                    break;
                // Exceptions from the pairer arrive here as Failed and also become Network.
                default: // Network
                    Update(s => s with { Busy = false, Error = LanPairError.Network });
                    break;
            }
        });
    }

    /// <summary>User closed the edit. Does not touch a saved pinned pair.</summary>
    public void Dismiss() => Update(s => s with { Confirm = null, Error = null, Busy = false });

    /// <summary>Full teardown for this editor instance.</summary>
    public void Reset()
    {
        var next = _watch.Changed;
        // The watch is cleared only when the change concerns this flow, so a report for another
        // pinned certificate survives.
        if (State.CertChanged is not null || (next is not null && IsOurs(next))) _watch.Clear();
        Update(_ => new LanPairState(false, null, null, null));
    }

    public void Dispose() => _watch.ChangedEvent -= OnCertChanged;
}

/// <summary>Result of probing the LAN bridge for TLS.</summary>
public abstract record LanProbe
{
    /// <summary>
    /// The private constructor limits LanProbe subtypes to the nested records, which the switch in
    /// Start relies on.
    /// </summary>
    private LanProbe() { }

    public sealed record Tls(string Fingerprint) : LanProbe;
    public sealed record NoSecure(string Detail) : LanProbe;
    public sealed record PlainHttpOnly : LanProbe
    {
        public static readonly PlainHttpOnly Instance = new();
    }
    public sealed record Unreachable(string Detail) : LanProbe;
}
