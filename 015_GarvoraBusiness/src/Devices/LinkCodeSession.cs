namespace Garvora.Business.Devices;

using Garvora.Business.Data;

/// <summary>
/// The state machine behind the device sign-in screen: rotating code pairs while it
/// waits, done when one is entered on the device, paused when it gives up.
///
/// Both the desktop Devices page and any future first-run flow drive the same class, so
/// the rotation, the give-up rule, and the "which code did the device use" bookkeeping
/// are written — and tested — once.
///
/// The UI talks to it through three moves — start, tick, close — and reads the answer
/// from <see cref="View" />, which is always one of the four <see cref="LinkView" />
/// cases. There is no animation code here: the glyph's cross-fade is the frontend's
/// business, per PLATFORM-MODEL.
///
/// What it does not own: the wall clock (injected — tests drive it without waiting),
/// and the timer that calls <see cref="TickAsync" /> (the UI's, because only the UI knows whether it is
/// still being shown).
/// </summary>
public sealed class LinkCodeSession
{
    /// <summary>How often "done yet?" is asked of the site — per MINUTE-UI's rule.</summary>
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(3);

    /// <summary>How many pairs one sitting will put on screen in a row.</summary>
    public const int MaxRotations = 10;

    private readonly LinkCodeApi api;
    private readonly Func<string, string> qrUrlOf;
    private readonly TimeProvider _clock;
    private readonly List<LinkCode> _live = new();

    private int _rotations;
    private bool _finished;
    private bool _busy;
    private DateTimeOffset _nextPoll;

    public LinkCodeSession(LinkCodeApi api, Func<string, string> qrUrlOf, TimeProvider? clock = null)
    {
        this.api = api;
        this.qrUrlOf = qrUrlOf;
        _clock = clock ?? TimeProvider.System;
        // The view starts as Loading so readers never see null before StartAsync runs.
        View = new LinkView.Loading();
    }

    public LinkView View { get; private set; }

    /// <summary>
    /// Fires after every view change, on whichever thread made it. Hosts that marshal to
    /// a UI thread (MAUI's MainThread) are the host's concern, not this class's.
    /// </summary>
    public event Action? Changed;

    /// <summary>How many issued codes are still kept as live.</summary>
    public int LiveCount => _live.Count;

    /// <summary>Shows the first pair. Call once, when the screen appears.</summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        // Resetting finished lets the same instance be started again after CloseAsync or a pause.
        _finished = false;
        _rotations = 0;
        Set(new LinkView.Loading());
        return ShowNextAsync(hidden: false, ct);
    }

    /// <summary>
    /// One walk around the loop. The host calls it every <see cref="PollEvery" /> while
    /// the screen is up; everything it decides — rotate, poll, give up — is in here.
    /// </summary>
    public async Task TickAsync(bool hidden, CancellationToken ct = default)
    {
        // Busy guards against overlapping ticks from the host's timer; a tick arriving mid-poll or
        // mid-issue is simply dropped.
        if (_finished || _busy || View is not LinkView.Showing showing)
            return;

        var now = _clock.GetUtcNow();
        // Rotation takes priority over polling and ends the tick, so a code is not polled in the
        // same tick it is replaced.
        if (now >= showing.RotateAt)
        {
            await ShowNextAsync(hidden, ct).ConfigureAwait(false);
            return;
        }

        // No polling while hidden, and no more often than PollEvery whatever the host's cadence.
        if (hidden || now < _nextPoll)
            return;
        _nextPoll = now + PollEvery;

        _busy = true;
        try
        {
            // Newest first; and a code is only worth asking about
            // while the site can still honour it (DEVICE-LINK.md: не поллить заведомо протухший).
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                var c = _live[i];
                if (c.ExpiresAt <= now)
                    continue;

                var status = await api.StatusAsync(c.Code, ct).ConfigureAwait(false);
                if (status.State != "used")
                    continue;

                // Finished is set before the awaits below, so a tick or a ShowNextAsync that lands
                // meanwhile returns at once instead of rotating or polling again.
                _finished = true;
                // The used code is taken out before the revoke so the device that just signed in
                // keeps its code; only the others are revoked.
                _live.Remove(c);
                // The codes not yet entered are still pages the site will happily serve to anyone who scans one.
                await RevokeLiveAsync().ConfigureAwait(false);
                // UsedAt is taken when the site reports it; otherwise the poll time stands in, so
                // Done always carries a timestamp.
                Set(new LinkView.Done(c.Code, status, status.UsedAt ?? Wire.Iso(now)));
                return;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // One failed poll is not a failed sitting: the next attempt is one PollEvery away.
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Revokes the device that came of the code the staff member just entered. The session
    /// is not reopened — this is after the fact, and the next answer for that code would
    /// be "already used" either way.
    /// </summary>
    public async Task<LinkStatus> RevokeSessionAsync(CancellationToken ct = default)
    {
        // Valid only after a code was used; from Loading, Showing, Paused or Failed there is no
        // device to revoke.
        if (View is not LinkView.Done done)
            throw new InvalidOperationException("нечего отзывать");

        var status = await api.RevokeSessionAsync(done.Code, ct).ConfigureAwait(false);
        // Only the view's copy of the status is marked revoked; the returned status is the
        // server's as it came.
        Set(done with { Status = status with { Revoked = true } });
        return status;
    }

    /// <summary>
    /// Closing the screen is not the same as finishing: any pair still on the screen is
    /// revoked when the window closes ("пары больше не нужны").
    /// </summary>
    public Task CloseAsync()
    {
        _finished = true;
        return RevokeLiveAsync();
    }

    private async Task ShowNextAsync(bool hidden, CancellationToken ct)
    {
        if (_finished)
            return;

        // The cap is on rotations, not on codes minted (DEVICE-LINK.md: серия в 10 ротаций);
        // a hidden screen past the first pair pauses too.
        if (_rotations >= MaxRotations || (_rotations > 0 && hidden))
        {
            // Nobody is looking; what they left on screen must stop working too.
            await RevokeLiveAsync().ConfigureAwait(false);
            Set(new LinkView.Paused());
            return;
        }

        _busy = true;
        try
        {
            var now = _clock.GetUtcNow();

            // The codes already expired are passed along as the ones to leave out.
            var excluding = _live.Where(c => c.ExpiresAt <= now).Select(c => c.Code).ToList();

            var next = await api.IssueAsync(excluding, ct).ConfigureAwait(false);

            // Checked again after the await because CloseAsync can run while IssueAsync is pending
            // and has already revoked and cleared the list.
            if (_finished)
            {
                // The staff member closed the screen while this was in flight: the new code
                // must not stay live with no one holding it.
                await SafeRevokeAsync(new[] { next.Code }).ConfigureAwait(false);
                return;
            }

            // Expired codes are dropped only here, after issuing, so the same set passed as
            // excluding is the set removed; unexpired older codes stay live and keep being polled.
            _live.RemoveAll(c => c.ExpiresAt <= now);
            _live.Add(next);
            _rotations++;
            // Issuing pushes the first poll a full PollEvery out, so a fresh pair is never asked
            // about in the same tick it appeared.
            _nextPoll = now + PollEvery;

            // RotateAt counts from the local clock at issue time, e.g. now 12:00:00 with RotateSec
            // 30 gives 12:00:30.
            Set(new LinkView.Showing(next.Code, qrUrlOf(next.Code), now.AddSeconds(next.RotateSec)));
        }
        catch (ConnectApiException ex)
        {
            // Only API errors become Failed; other exceptions propagate to the caller, and the
            // finally still clears busy.
            Set(new LinkView.Failed(ConnectErrors.Of(ex)));
        }
        finally { _busy = false; }
    }

    private Task RevokeLiveAsync()
    {
        // Codes are copied and the list cleared before the await, so a second revoke call in the
        // meantime sends nothing twice.
        var codes = _live.Select(c => c.Code).ToList();
        _live.Clear();
        return SafeRevokeAsync(codes);
    }

    /// <summary>
    /// Best-effort, and that is the whole policy: a failed revoke must not break the close
    /// it happens in, and the code expires on its own either way.
    /// </summary>
    private async Task SafeRevokeAsync(IReadOnlyList<string> codes)
    {
        // No token is passed so a cancelled screen still sends its revoke.
        try { await api.RevokeAsync(codes, default).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    private void Set(LinkView v)
    {
        View = v;
        Changed?.Invoke();
    }
}
