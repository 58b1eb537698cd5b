namespace Garvora.Device.Bridge;

/// <summary>
/// The pairing conversation, reduced to a state and two entry points — so the sheet
/// renders a value and does not guess, and the things that matter most here (a cert that
/// changed, or that nobody confirmed) can each be tested alone.
/// </summary>
public sealed class LanPairFlow<T> where T : class
{
    private readonly Func<T?> _current;
    private readonly Func<T, string?> _fingerprintOf;
    private readonly Action<T> _save;
    private readonly Func<string, int, string, string?, Task<LanPairOutcome<T>>> _pairer;
    private readonly Func<string, int, Task<LanProbe>> _probe;
    private readonly LanCertWatch _watch;

    /// <summary>
    /// Initial and reset state: not busy, no error, nothing to confirm, no certificate alert.
    /// </summary>
    public StateCell<LanPairState> State { get; } = new(new LanPairState(false, null, null, null));

    public LanPairFlow(
        Func<T?> get,
        Func<T, string?> fpOf,
        Action<T> store,
        Func<string, int, string, string?, Task<LanPairOutcome<T>>> pair,
        Func<string, int, Task<LanProbe>>? probe = null,
        LanCertWatch? watch = null)
    {
        _current = get;
        _fingerprintOf = fpOf;
        _save = store;
        _pairer = pair;
        _probe = probe ?? ((h, p) => LanTls.ProbeAsync(h, p));
        _watch = watch ?? LanCertWatch.Default;
        // Subscribing and then replaying the current value makes a change reported before this
        // flow existed still show.
        _watch.Changed.Changed += OnCertChange;
        OnCertChange(_watch.Changed.Value);
    }

    /// <summary>Show the offer only when it concerns our host — a cert we hold nothing about
    /// is worth no prompt.</summary>
    private void OnCertChange(LanCertChange? ch)
    {
        if (ch is not null && IsOurs(ch))
            State.Update(s => s with { CertChanged = ch });
    }

    private bool IsOurs(LanCertChange ch)
    {
        var cur = _current();
        var fp = cur is null ? null : _fingerprintOf(cur);
        // Matches on the pinned print of the stored pairing, case-insensitively; with no stored
        // pairing or no stored print, no change is ours.
        return fp is not null && string.Equals(ch.Pinned, fp, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Probe first, on a plain request and a short budget, so every step classifies
    /// while there is still nothing worth reconciling.</summary>
    public async Task Start(string host, int port, string pin)
    {
        // A second Start while one is running is ignored rather than queued.
        if (State.Value.Busy) return;
        var h = host.Trim();
        State.Update(s => s with { Busy = true, Error = null, Confirm = null });

        LanProbe seen;
        try
        {
            seen = await _probe(h, port).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // A throwing probe is treated as nothing secure on the port, not as unreachable.
            seen = new LanProbe.NoSecure(e.Message);
        }

        if (seen is LanProbe.Tls tls)
            State.Update(s => s with { Busy = false, Confirm = new LanPairPending(h, port, pin, tls.Fingerprint.ToUpperInvariant()) });
        else
        {
            var err = seen switch
            {
                LanProbe.PlainHttpOnly => LanPairError.OldBridge,
                LanProbe.NoSecure => LanPairError.NoSecure,
                _ => LanPairError.Unreachable,
            };
            State.Update(s => s with { Busy = false, Error = err });
        }
    }

    /// <summary>The user looked at both codes and they matched. <paramref name="matches"/>
    /// false is a legitimate answer and must not consult the network.</summary>
    public async Task Confirm(bool matches)
    {
        // Confirm does nothing without a pending print, so a stray tap after Dismiss or an error
        // cannot pair.
        var pending = State.Value.Confirm;
        if (pending is null) return;
        if (!matches)
        {
            // Rejection clears the pending print but keeps Busy as it was and makes no network
            // call.
            State.Update(s => s with { Confirm = null, Error = LanPairError.FpRejected });
            return;
        }
        State.Update(s => s with { Busy = true, Confirm = null, Error = null });

        LanPairOutcome<T> r;
        try
        {
            // The print read before "They match" has to be the print trusted — a short
            // TOFU window can drift between probe and now, and a pair that logs a new
            // identity as verified defeats the window itself.
            r = await _pairer(pending.Host, pending.Port, pending.Pin, pending.Fingerprint).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Only a certificate-change rejection somewhere in the exception chain becomes
            // FingerprintChanged; every other exception is a plain failure.
            var cc = LanTls.CertChangeIn(e);
            r = cc is null
                ? new LanPairOutcome<T>.Failed(e.Message)
                : new LanPairOutcome<T>.FingerprintChanged(cc.Presented);
        }

        switch (r)
        {
            case LanPairOutcome<T>.Success ok:
                // Only this confirmation reconciles a changed cert. So the alert clears
                // here, and only when it concerns this bridge.
                var other = _watch.Changed.Value;
                // Whether an alert concerned this bridge must be checked before _save, since
                // saving replaces the pin that IsOurs compares against.
                var sawCert = State.Value.CertChanged is not null
                              || other is not null && IsOurs(other);
                _save(ok.Pair);
                if (sawCert) _watch.Clear();
                // Replacing the whole state also drops CertChanged, which a partial update would
                // leave behind.
                State.Value = new LanPairState(false, null, null, null);
                break;

            case LanPairOutcome<T>.FingerprintChanged fc:
                // The code was still right — the bridge's cert changed. Show the new print
                // so the next match is a comparison of fingerprints.
                State.Update(s => s with { Busy = false, Error = LanPairError.FpChanged,
                                           Confirm = pending with { Fingerprint = fc.Presented.ToUpperInvariant() } });
                break;

            case LanPairOutcome<T>.EchoMismatch em:
                // A different bridge from the one the code came from. Send the user back for
                // a fresh code rather than ending the attempt — except when the bridge never
                // burned the one in hand, where retrying that same code is right.
                State.Update(s => s with { Busy = false, Confirm = null,
                                           Error = em.TokenLeft ? LanPairError.FpEchoLeft : LanPairError.FpEchoAbandoned });
                break;

            case LanPairOutcome<T>.InvalidPin:
                State.Update(s => s with { Busy = false, Error = LanPairError.InvalidPin });
                break;

            case LanPairOutcome<T>.RateLimited:
                State.Update(s => s with { Busy = false, Error = LanPairError.RateLimited });
                break;

            default:
                // Failed and any other outcome both show as a network error.
                State.Update(s => s with { Busy = false, Error = LanPairError.Network });
                break;
        }
    }

    /// <summary>Dismiss without discarding an offer about this bridge — an error sheet and a
    /// cert alert are different things, and closing one must not silence the other.</summary>
    public void Dismiss() => State.Update(s => s with { Confirm = null, Error = null, Busy = false });

    /// <summary>Discard all of it. Clears the bridge's alert only when there is one that
    /// concerns this bridge.</summary>
    public void Reset()
    {
        var other = _watch.Changed.Value;
        // Evaluated before the state is replaced, because after it CertChanged is always null.
        if (State.Value.CertChanged is not null || other is not null && IsOurs(other))
            _watch.Clear();
        State.Value = new LanPairState(false, null, null, null);
    }

    /// <summary>Unsubscribe from the shared watch. A view model that goes away while it still
    /// holds a change keeps answering for it forever otherwise.</summary>
    public void Detach() => _watch.Changed.Changed -= OnCertChange;
}
