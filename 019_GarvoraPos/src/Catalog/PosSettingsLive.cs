using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.SettingsSync;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Runs the POS settings sync per location. A pos.settings.changed message or a fallback trigger (open, reconnect,
/// payment close, timer) leads to a bounded settings reread, decided by the pure PosSettingsSyncRules kernel. A
/// composed config is applied at once, or deferred while a payment is open and applied when it closes. A revision is
/// confirmed as shown only after the next render pass. The class owns the locks, the clock, the timer and the
/// delegates, and keeps the per-location status projection, raising StatusChanged whenever it changes.
/// </summary>
public sealed class PosSettingsLive : IDisposable
{
    private readonly PosSettingsLiveOptions _o;
    internal const int TimeoutRetryMs = 500; // the one auto-retry for a timed-out single attempt
    private readonly object _lock = new();
    // All mutable state is keyed by location: one POS client instance can operate devices of several locations.
    private readonly Dictionary<string, LocState> _locs = new(StringComparer.Ordinal);
    /// <summary>
    /// Its token is shared by the timer, every runner and the render wait cap, and Dispose cancels
    /// them all.
    /// </summary>
    private readonly CancellationTokenSource _life = new();

    public PosSettingsLive(PosSettingsLiveOptions options) => _o = options;

    /// <summary>Raised after an apply recorded the new revision; carries the delivery timing and the read/compose/apply
    /// phase timings.</summary>
    public event Action<PosSettingsApplied> Applied;

    /// <summary>Raised whenever the projected status of a location changes.</summary>
    public event Action<string> StatusChanged;

    /// <summary>The last recorded apply — diagnostics only.</summary>
    public PosSettingsApplied LastApplied { get; private set; }

    /// <summary>Whether a deferred config is still pending for one location.</summary>
    public bool HasDeferred(string locationId)
    { lock (_lock) return _locs.TryGetValue(locationId, out var s) && s.Deferred is not null; }

    /// <summary>Test seam: completes when the latest runner of every location has settled.</summary>
    internal Task Idle { get { lock (_lock) return Task.WhenAll(_locs.Values.Select(s => s.Running ?? Task.CompletedTask).ToArray()); } }

    // The injected clock is the only clock.
    private long Now => _o.Time.GetUtcNow().ToUnixTimeMilliseconds();

    // Creates the location's state on first touch.
    private LocState St(string loc)
    {
        if (!_locs.TryGetValue(loc, out var s)) _locs[loc] = s = new LocState();
        return s;
    }

    /// <summary>Handles a device message. Only `pos.settings.changed` is acted on: the kernel decides, then a
    /// (possibly coalesced) settings reread and apply run. Every other event type is ignored here.</summary>
    public void OnMessage(string type, JsonNode data)
    {
        // Every other type returns here, before the clock is read.
        if (type != "pos.settings.changed") return;
        var received = Now;
        var loc = _o.LocationId();
        Ctx ctx = null;
        FrameDecision d;
        lock (_lock)
        {
            var s = loc is null ? null : St(loc);
            d = PosSettingsSyncRules.DecideFrame(new FrameState(loc, s?.AppliedRev, s?.AppliedEtag, s?.InFlight ?? false), type, data);
            if (d.Action is FrameAction.Coalesce or FrameAction.Reread)
            {
                var o = (JsonObject)data;
                var next = new Ctx("frame", PosSettingsSyncRules.Str(o["by"]), PosSettingsSyncRules.Ms(o["startedAt"]),
                              PosSettingsSyncRules.Ms(o["at"]), PosSettingsSyncRules.Ms(o["serverAt"]), received,
                              d.Action == FrameAction.Reread ? d.ExpectRev : NonEmpty(PosSettingsSyncRules.Str(o["rev"])));
                // A frame replaces any pending rerun, so the rerun expects the newest rev. A
                // fallback trigger never displaces one already pending.
                if (d.Action == FrameAction.Coalesce) s.Again = next; else { s.InFlight = true; ctx = next; }
            }
        }
        // Coalesced and ignored frames alike log a skip with the kernel's reason.
        if (d.Action != FrameAction.Reread) _o.Log($"pos.settings.frame.skip reason={d.Reason}");
        if (ctx is not null) Launch(loc, ctx);
    }

    /// <summary>Called on open, reconnect, payment close and by the fallback timer. A reread is coalesced with one
    /// already in flight; a deferred config is applied only once no payment is open.</summary>
    public void OnTrigger(FallbackTrigger trigger)
    {
        var loc = _o.LocationId();
        if (loc is null) return; // no location — nothing to sync
        var now = Now;
        Ctx ctx = null;
        Deferred applyNow = null;
        lock (_lock)
        {
            var s = St(loc);
            // A location never checked passes null as the elapsed time.
            var d = PosSettingsSyncRules.DecideFallback(s.LastCheckAt is { } last ? now - last : null,
                                                        Active(), s.Deferred is not null, trigger);
            switch (d.Action)
            {
                case FallbackAction.Reread:
                    var wire = PosSettingsSyncRules.Wire(trigger);
                    var c2 = new Ctx(wire, null, null, null, null, now, null);
                    if (s.InFlight) { s.Again ??= c2; } // one pending rerun is enough
                    else { s.InFlight = true; ctx = c2; }
                    break;
                case FallbackAction.ApplyDeferred:
                    if (PaymentOpen()) break; // still open — re-checked at the next trigger
                    // The deferral is taken out under the lock, so only one trigger can apply it.
                    applyNow = s.Deferred; s.Deferred = null;
                    break;
            }
        }
        if (ctx is not null) Launch(loc, ctx);
        if (applyNow is not null) _ = ApplyDeferredAsync(loc, applyNow); // background: an apply must never stall the timer
    }

    /// <summary>Payment just closed.</summary>
    public void PaymentClosed() => OnTrigger(FallbackTrigger.PaymentClosed);

    /// <summary>A settings read observed these facts. Stamps the check time once and keeps the read (rev, ETag) pair
    /// consistent: a rev-only change with no fresh tag drops the old tag.</summary>
    public void NoteRead(string locationId, string rev, string etag)
    {
        var now = Now; // one clock read for both stamps
        lock (_lock)
        {
            var s = St(locationId);
            s.LastCheckAt = now;
            s.CheckedAt = Iso(now);
            // A fresh tag always replaces the whole pair. With no tag and an unchanged rev, the
            // stored tag still matches and stays.
            if (etag is not null) { s.ReadRev = rev; s.ReadEtag = etag; }
            else if (rev != s.ReadRev) { s.ReadRev = rev; s.ReadEtag = null; } // never pair a NEW rev with an OLD tag
        }
    }

    /// <summary>The POS applied a revision itself. Keep the (rev, ETag) pair atomic: adopt the read ETag only when the
    /// same rev was just read; for an unchanged rev fill only a still-missing tag.</summary>
    public void NoteApplied(string locationId, string rev)
    {
        lock (_lock)
        {
            var s = St(locationId);
            if (rev != s.AppliedRev)
            {
                s.AppliedRev = rev;
                // Example: after NoteRead("r2", "e2"), NoteApplied("r2") stores tag "e2", while
                // NoteApplied("r3") stores no tag.
                s.AppliedEtag = rev is not null && rev == s.ReadRev ? s.ReadEtag : null;
            }
            else if (s.AppliedEtag is null && rev is not null && rev == s.ReadRev) s.AppliedEtag = s.ReadEtag;
        }
    }

    /// <summary>A view was installed: record it and confirm it on the next render pass, unless it is the revision an
    /// apply is currently running for.</summary>
    public void NoteShown(string locationId, PosViewSettings view)
    {
        // Records the installed rev as applied first, adopting the read ETag when the revs match.
        NoteApplied(locationId, view.Revision);
        long seq;
        lock (_lock)
        {
            var s = St(locationId);
            // always publish the latest installed view
            s.Pending = view;
            // ApplyNowAsync for this rev already bumped ShowSeq and waits for its own render pass.
            // Pending was still set above, so that pass confirms this installed view.
            if (s.LiveRev is not null && s.LiveRev == view.Revision) return;
            seq = ++s.ShowSeq;
        }
        AwaitRender(locationId, seq, "initial");
    }

    /// <summary>One status snapshot per location — or null when there is nothing to report.</summary>
    public JsonObject Status(string locationId, string reportedAt)
    {
        PosSettingsReport r;
        lock (_lock) r = _locs.TryGetValue(locationId, out var s) ? Report(s) : null;
        return r is not null ? PosSettingsStatus.Build(r, reportedAt) : null;
    }

    /// <summary>Start the fallback timer; each period adds the injected jitter.</summary>
    public void Start()
    {
        var ct = _life.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // Each wait is TimerPeriod plus Jitter() milliseconds; Dispose cancels it and ends
                // the loop.
                try { await _o.Delay(PosSettingsSyncRules.TimerPeriod + TimeSpan.FromMilliseconds(_o.Jitter()), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                // A throwing trigger is logged and the timer keeps running.
                try { OnTrigger(FallbackTrigger.Timer); }
                catch (Exception e) { _o.Log($"pos.settings.timer error={e.GetType().Name}"); }
            }
        });
    }

    public void Dispose() { _life.Cancel(); _life.Dispose(); }

    // location-scoped: the runner task is tracked per location; the InFlight coalescing keeps one pending rerun per location.
    private void Launch(string loc, Ctx ctx)
    { var t = Task.Run(() => RunAsync(loc, ctx)); lock (_lock) St(loc).Running = t; }
    /// <summary>
    /// Runs one reread, then keeps draining its location's single pending rerun until none is left.
    /// </summary>
    private async Task RunAsync(string loc, Ctx ctx)
    {
        var ct = _life.Token;
        while (true)
        {
            // A failed reread is logged and the loop still runs any pending rerun; only shutdown
            // ends the runner at once.
            try { await RereadAsync(loc, ctx, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception e) { _o.Log($"pos.settings.reread error={e.GetType().Name} via={ctx.Via}"); }
            lock (_lock)
            {
                var s = St(loc);
                // Again is taken and InFlight cleared under the same lock that OnMessage and
                // OnTrigger use. A new request either lands in Again and runs here, or sees
                // InFlight false and launches its own runner, so none is lost.
                var nxt = s.Again; s.Again = null;
                // a pending rerun for the rev that is already applied is a duplicate
                if (nxt?.ExpectRev is { } xr && xr == s.AppliedRev) { _o.Log("pos.settings.frame.skip reason=duplicate"); nxt = null; }
                if (nxt is null) { s.InFlight = false; return; }
                ctx = nxt;
            }
        }
    }
    /// <summary>
    /// Makes up to two read attempts per reread. The kernel judges each result and decides whether
    /// to apply, defer or retry.
    /// </summary>
    private async Task RereadAsync(string loc, Ctx ctx, CancellationToken ct)
    {
        var readStart = Now;
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            // Read under the lock on every attempt, since a same-revision answer on the first
            // attempt may have refreshed the tag.
            string inm; lock (_lock) inm = St(loc).AppliedEtag;
            var (r, readFailed) = await ReadOnceAsync(loc, inm, ctx, attempt, ct).ConfigureAwait(false);
            // Measured from the first attempt, so it includes a failed attempt and the retry
            // delay.
            var readMs = Now - readStart;
            if (readFailed)
            {
                // There are two attempts at most. The first timeout waits TimeoutRetryMs (500 ms)
                // and retries; the second records read-failed and stops.
                if (attempt >= 2) { _o.Log($"pos.settings.reread reason=read-failed via={ctx.Via}"); ReadFailed(loc, ctx); break; }
                await _o.Delay(TimeSpan.FromMilliseconds(TimeoutRetryMs), ct).ConfigureAwait(false);
                continue;
            }

            var changed = false;
            RereadDecision d;
            lock (_lock)
            {
                var s = St(loc);
                if (r.Status is RereadStatus.Ok or RereadStatus.NotModified)
                {
                    s.LastCheckAt = Now; s.CheckedAt = Iso(s.LastCheckAt.Value);
                    // Any ok or not-modified answer clears a read-failed error left by an earlier
                    // round.
                    if (s.Error == "read-failed") { s.Error = null; changed = true; }
                }
                d = PosSettingsSyncRules.DecideReread(
                    new RereadState(s.AppliedRev, s.AppliedEtag, PaymentOpen(), ctx.ExpectRev, attempt),
                    new RereadResult(r.Status, r.ETag, r.UpdatedAt));
                // A same-revision answer carrying a tag refreshes the applied tag, so the next
                // attempt's inm carries it.
                if (d.Reason == "same-revision" && r.ETag is not null) s.AppliedEtag = r.ETag;
            }
            var handled = false;
            if (d.Action is RereadAction.Apply or RereadAction.Defer)
            {
                // Without text nothing is composed, and the decision falls through to the logging
                // below.
                if (r.Text is { } text)
                {
                    var composeStart = Now;
                    var deferred = new Deferred(await _o.Compose(text, ct).ConfigureAwait(false),
                        r.UpdatedAt, r.ETag, ctx) { ReadMs = readMs, ComposeMs = Now - composeStart };
                    // The payment is checked again after the compose await, so a payment opened
                    // meanwhile turns ApplyNow into a deferral.
                    if (d.Action == RereadAction.Apply && !PaymentOpen()) await ApplyNowAsync(loc, deferred, ctx.Via).ConfigureAwait(false);
                    else
                    {
                        lock (_lock)
                        {
                            var s = St(loc);
                            // A newer deferral replaces an older one; only the latest composed
                            // config waits for the payment to close.
                            s.Deferred = deferred; s.ReceivedRev = deferred.Rev; s.ReceivedAt = Iso(Now); s.Error = null;
                        }
                        RaiseStatus(loc);
                        _o.Log($"pos.settings.deferred rev={r.UpdatedAt ?? "-"} via={ctx.Via} reason=payment-open");
                        // the payment may have closed meanwhile: apply the deferred config right away then
                        if (!PaymentOpen()) OnTrigger(FallbackTrigger.PaymentClosed);
                    }
                    handled = true;
                }
            }
            if (!handled && (d.Reason is "read-failed" or "missing-keep-current"))
            {
                _o.Log($"pos.settings.reread reason={d.Reason} via={ctx.Via}");
                // read-failed is recorded only when the kernel offers no retry or this was the
                // last attempt.
                if (d.Reason == "read-failed" && (d.RetryAfterMs is null || attempt >= 2)) ReadFailed(loc, ctx);
            }

            if (changed) RaiseStatus(loc);
            // A kernel retry delay is honoured only while a second attempt remains.
            if (d.RetryAfterMs is { } delay && attempt < 2) { await _o.Delay(TimeSpan.FromMilliseconds(delay), ct).ConfigureAwait(false); continue; }
            break;
        }
    }

    // One bounded settings read. When our own budget expires while the outer shutdown token stays clear, the
    // transport is cancelled and a read-failed marker is returned; other failures are logged and rethrown.
    private async Task<(PosSettingsRead r, bool readFailed)> ReadOnceAsync(string loc, string inm, Ctx ctx, int attempt, CancellationToken ct)
    {
        _o.Log($"pos.settings.reread start attempt={attempt} via={ctx.Via}");
        var t0 = Now;
        using var cap = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var budget = _o.ReadTimeout;
        // A zero, negative or infinite budget sets no time limit.
        if (budget > TimeSpan.Zero && budget != Timeout.InfiniteTimeSpan) cap.CancelAfter(budget);
        PosSettingsRead r;
        try
        {
            var read = _o.Read(loc, inm, cap.Token);
            // Bound the wait as well: the transport may still be finishing its own cleanup after our token fired.
            r = budget > TimeSpan.Zero && budget != Timeout.InfiniteTimeSpan
                ? await read.WaitAsync(budget, ct).ConfigureAwait(false)
                : await read.ConfigureAwait(false);
        }
        catch (Exception e) when (!ct.IsCancellationRequested && (e is TimeoutException || (e is OperationCanceledException && cap.IsCancellationRequested)))
        {
            // our budget expired while the outer shutdown token stayed clear — cancel the transport, then take the read-failed path
            cap.Cancel();
            _o.Log($"pos.settings.reread done status=timeout ms={Now - t0} attempt={attempt} via={ctx.Via}");
            // The marker has status Error with readFailed true, so RereadAsync retries or records
            // read-failed without asking the kernel.
            return (new PosSettingsRead(RereadStatus.Error, null, null, null), true);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        { _o.Log($"pos.settings.reread done status=error error={e.GetType().Name} ms={Now - t0} attempt={attempt} via={ctx.Via}"); throw; }
        _o.Log($"pos.settings.reread done status={StatusName(r.Status)} ms={Now - t0} attempt={attempt} via={ctx.Via}");
        return (r, false);
    }

    private static string StatusName(RereadStatus s) => s switch
    {
        RereadStatus.Ok => "ok", RereadStatus.NotModified => "not-modified", RereadStatus.NotFound => "not-found",
        RereadStatus.Forbidden => "forbidden", _ => "error",
    };

    // The deferred path runs in the background, so apply failures are only logged here; ApplyNowAsync records the
    // "apply-failed" marker itself.
    private async Task ApplyDeferredAsync(string loc, Deferred snap)
    {
        try { await ApplyNowAsync(loc, snap, "payment-closed").ConfigureAwait(false); }
        catch (Exception e) { _o.Log($"pos.settings.apply error={e.GetType().Name} via=payment-closed"); }
    }

    /// <summary>Records the revision as received, applies the composed config, waits (capped) for the next render
    /// pass that confirms it as shown, then records it as applied and raises <see cref="Applied"/>. An apply failure
    /// records "apply-failed" and propagates.</summary>
    private async Task ApplyNowAsync(string loc, Deferred snap, string via)
    {
        var applyStart = Now;
        long seq;
        // received but not yet confirmed; a new apply needs its own render, hence the ShowSeq bump
        lock (_lock)
        {
            var s = St(loc);
            // Pending is cleared so that a view installed while Apply runs is the one confirmed.
            // Otherwise the composed settings are used once Apply returns.
            s.ReceivedRev = snap.Rev; s.ReceivedAt = Iso(applyStart); s.Error = null; s.LiveRev = snap.Rev; s.Pending = null;
            seq = ++s.ShowSeq;
        }
        RaiseStatus(loc); // the status must not keep reporting the rev as deferred meanwhile
        try { await _o.Apply(loc, snap.Settings).ConfigureAwait(false); }
        catch (Exception)
        {
            // Only the apply that still owns ShowSeq records apply-failed. If a later apply or
            // installed view bumped it, that one owns the error state.
            lock (_lock) { var s = St(loc); s.LiveRev = null; if (s.ShowSeq == seq) s.Error = "apply-failed"; } // a superseding apply may own the state
            RaiseStatus(loc);
            throw;
        }

        lock (_lock) { var s = St(loc); s.LiveRev = null; if (s.Pending is null) s.Pending = snap.Settings; } // the render pass confirms it
        var pass = RenderPassOrNull();
        if (pass is not null)
        {
            ConfirmWhenRendered(loc, seq, via, pass);
            // The render pass or the cap, whichever comes first, ends the wait. A slower pass
            // still confirms later through ConfirmWhenRendered. A cancelled or throwing delay only
            // ends the wait early.
            try { await Task.WhenAny(pass, _o.Delay(_o.RenderWaitCap, _life.Token)).ConfigureAwait(false); } catch (Exception) { } // capped wait
        }
        var cloudApplied = Now;
        // The revision counts as applied after this wait, whether or not the render pass confirmed
        // it in time.
        lock (_lock) { var s = St(loc); s.AppliedRev = snap.Rev; s.AppliedEtag = snap.ETag; }
        var c = snap.Ctx;
        var applied = new PosSettingsApplied(loc, snap.Rev, snap.ETag, via, c.By, c.StartedAt, c.At, c.ServerAt, c.ReceivedAt, cloudApplied)
        { ReadMs = snap.ReadMs, ComposeMs = snap.ComposeMs, ApplyMs = cloudApplied - applyStart };
        LastApplied = applied;
        _o.Log(applied.LogLine);
        try { Applied?.Invoke(applied); } catch (Exception) { } // a failing event sink must not abort the apply
    }

    /// <summary>
    /// Example: 0 ms formats as 1970-01-01T00:00:00.000Z.
    /// </summary>
    private static string Iso(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    // the next render pass; a throwing injected source means no pass (null)
    private Task RenderPassOrNull()
    { try { return _o.RenderPass(); } catch (Exception) { return null; } }

    /// <summary>
    /// Confirms with no apply involved; without a render pass the view stays unconfirmed.
    /// </summary>
    private void AwaitRender(string loc, long seq, string via)
    {
        var pass = RenderPassOrNull();
        if (pass is not null) ConfirmWhenRendered(loc, seq, via, pass);
    }

    /// <summary>
    /// A faulted or cancelled pass never confirms.
    /// </summary>
    private void ConfirmWhenRendered(string loc, long seq, string via, Task pass) => pass.ContinueWith(t =>
    {
        if (t.IsCompletedSuccessfully) Confirm(loc, seq, via);
    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>
    /// Confirms a view as shown: stamps the shown fields, then clears a matching received rev and
    /// any error.
    /// </summary>
    private void Confirm(string loc, long seq, string via)
    {
        lock (_lock)
        {
            var s = St(loc);
            // Only the render pass for the latest ShowSeq confirms; an older pass that completes
            // late changes nothing.
            if (seq != s.ShowSeq || s.Pending is not { } view) return; // a superseding apply draws its own render
            // Re-confirming the same revision keeps its first ShownAt and ShownVia. Only a new
            // revision, or one never stamped, moves them.
            if (view.Revision != s.ShownRev || s.ShownAt is null) { s.ShownRev = view.Revision; s.ShownAt = Iso(Now); s.ShownVia = via; }
            s.ShownWs = view.Workspace;
            s.ShownUnknown = view.Unsupported;
            if (s.ReceivedRev == view.Revision) { s.ReceivedRev = null; s.ReceivedAt = null; } // a later newer rev stays
            s.Error = null;
        }
        RaiseStatus(loc);
    }
    /// <summary>
    /// Marks read-failed for the location, raising status only when the marker was set.
    /// </summary>
    private void ReadFailed(string loc, Ctx ctx)
    {
        lock (_lock)
        {
            var s = St(loc);
            var e = ctx.ExpectRev;
            // No error is reported for a read with no expected rev, or whose rev is already shown
            // or applied.
            if (e is null || e == s.ShownRev || e == s.AppliedRev) return;
            s.Error = "read-failed";
        }
        RaiseStatus(loc);
    }

    /// <summary>The local overrides changed: re-evaluate the status of the current location. A throwing location
    /// source skips this round.</summary>
    public void OverridesChanged()
    {
        string loc; try { loc = _o.LocationId(); } catch (Exception) { return; }
        if (loc is not null) RaiseStatus(loc);
    }

    /// <summary>
    /// Raises StatusChanged only when the projected report differs from the last one emitted.
    /// </summary>
    private void RaiseStatus(string loc)
    {
        lock (_lock)
        {
            var locs = St(loc);
            // The snapshot is built with a fixed reportedAt, so the key depends only on the report
            // content. A location with nothing to report keys as an empty string.
            var key = Report(locs) is { } st ? PosSettingsStatus.Key(PosSettingsStatus.Build(st, "2000-01-01T00:00:00.000Z")) : "";
            if (key == locs.LastKey) return;
            locs.LastKey = key;
        }
        try { StatusChanged?.Invoke(loc); } catch (Exception) { }
    }

    // deferred (latest received, unshown) > error > applying (received, not yet shown) > applied > null
    // (nothing to report)
    private PosSettingsReport Report(LocState s)
    {
        var def = s.Deferred;
        // A deferred or received rev that is already shown does not count. A deferred rev outranks
        // a received one.
        string deferredRev = def?.Rev is { } dr && dr != s.ShownRev ? dr : null;
        string received = deferredRev ?? (s.ReceivedRev is { } rr && rr != s.ShownRev ? rr : null);
        string status, error = null;
        if (deferredRev is not null) { status = "deferred"; error = "payment-open"; }
        else if (s.Error is { } e) { error = e; status = "error"; }
        else if (received is not null) status = "applying";
        else if (s.ShownRev is not null) status = "applied";
        else return null;
        var ws = s.ShownWs; // the confirmed workspace
        return new PosSettingsReport(status, error, s.ShownRev,
            s.ShownRev is null ? null : s.ShownAt, s.ShownRev is null ? null : s.ShownVia,
            received, received is null ? null : s.ReceivedAt,
            ws?.Workspace?.Id, ws?.Workspace?.Rev,
            ws is not null ? PosWorkspaces.Wire(ws.Source) : null,
            string.IsNullOrEmpty(s.ShownUnknown) ? null : s.ShownUnknown.Split(','),
            s.CheckedAt, OverrideKeys());
    }

    // Overrides are omitted when empty
    private IReadOnlyList<string> OverrideKeys()
    {
        // A null or empty list, or a throwing source, reports no overrides.
        try { var k = _o.Overrides(); return k is { Count: > 0 } ? k : null; } catch (Exception) { return null; }
    }

    /// <summary>
    /// A throwing payment source counts as closed, and a throwing activity source counts as active.
    /// </summary>
    private bool PaymentOpen() { try { return _o.PaymentOpen(); } catch (Exception) { return false; } }
    private bool Active() { try { return _o.Active(); } catch (Exception) { return true; } }

    private static string NonEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

    // reread context: the message facts (by, startedAt, at, serverAt), the local receive time and the expected rev
    private sealed record Ctx(string Via, string By, long? StartedAt, long? At, long? ServerAt, long ReceivedAt, string ExpectRev);
    // a composed config waiting to be applied, with its read/compose timings
    private sealed record Deferred(PosViewSettings Settings, string Rev, string ETag, Ctx Ctx)
    { public long? ReadMs { get; init; } public long? ComposeMs { get; init; } }
    // Per-location state, accessed only under _lock.
    private sealed class LocState
    {
        // applied and last read (rev, ETag) pairs
        public string AppliedRev, AppliedEtag, ReadRev, ReadEtag;
        public long? LastCheckAt; public bool InFlight; public Ctx Again; public Deferred Deferred; public Task Running;
        // time of the last successful settings check
        public string CheckedAt;
        // received, not yet shown; cleared on confirm
        public string ReceivedRev, ReceivedAt, Error;
        public string LiveRev; // non-null while an apply for this rev runs
        // the view waiting for its render pass; ShowSeq is bumped on every apply or installed view
        public PosViewSettings Pending; public long ShowSeq;
        // confirmed as shown
        public string ShownRev, ShownAt, ShownVia;
        public PosActiveWorkspace ShownWs;
        public string ShownUnknown; // the confirmed settings' unknown sections
        public string LastKey; // dedupe: last emitted status key
    }
}
