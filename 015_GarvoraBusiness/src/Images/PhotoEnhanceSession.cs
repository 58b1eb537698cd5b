using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Auth;
using Garvora.Business.PhotoEnhance;

namespace Garvora.Business.Images;

/// <summary>
/// Screen-free session core for editing one photo with the enhance service.
///
/// One instance drives the whole flow: open → filter/background/geometry/people/kind drafts → debounced
/// quote → start → watch the job → redo paid / redo free (`redo_of`) → apply → undo; resumes an
/// interrupted job; cancels a running one; loads/pages history; rates; retries after going offline.
///
/// State is captured under a lock and I/O runs outside it; <c>OperationCanceledException</c> is never
/// reported. Any other thrown exception lands in the Ui through <see cref="AsProblem"/>.
/// </summary>
public sealed class PhotoEnhanceSession
{
    private readonly PhotoEnhanceJobs _jobs;
    private readonly string _locale;
    private readonly string? _kindHint;
    private readonly bool _quick;
    private readonly TimeSpan _debounce;
    private readonly Action<PhotoEnhanceApplyResult>? _onApplied;
    private readonly object _lock = new();
    private PhotoEnhanceUi _ui;
    private CancellationTokenSource _life = new();        // session-scoped; cancelled by Close()
    private CancellationTokenSource? _quoteCts;           // current debounced quote call
    private CancellationTokenSource? _watchCts;           // current SSE stream
    private int _quoteGen;
    private int _busy;            // RunAsync reentrancy guard (Interlocked — off-main-thread actions)
    private int _kindGen;         // newest kind switch only applies

    /// `kindHint` seeds the draft's kind until the server answers. `quick` preselects only the primary
    /// operation of the capabilities. Quotes are debounced by 350 ms unless another delay is given.
    /// <c>onApplied</c> fires after every apply/undo with the server-updated photo.
    public PhotoEnhanceSession(
        PhotoEnhanceJobs jobs, PhotoEnhancePhotoRef photo, string locale,
        string? kindHint = null, bool quick = false, TimeSpan? quoteDebounce = null,
        Action<PhotoEnhanceApplyResult>? onApplied = null)
    {
        _jobs = jobs;
        Photo = PhotoEnhanceWire.Normalize(photo);
        _locale = locale;
        _kindHint = kindHint;
        _quick = quick;
        _debounce = quoteDebounce ?? TimeSpan.FromMilliseconds(350);
        _onApplied = onApplied;
        _ui = new PhotoEnhanceUi(Photo);
    }

    public PhotoEnhancePhotoRef Photo { get; }
    public PhotoEnhanceJobs Jobs => _jobs;
    /// <summary>
    /// Read under the lock so callers always get the latest swapped snapshot.
    /// </summary>
    public PhotoEnhanceUi Ui { get { lock (_lock) return _ui; } }

    /// Fires after every mutation, on whatever thread did it (UI thread marshals as needed).
    public event Action<PhotoEnhanceUi>? Changed;

    // ------- state machinery -------

    private void Update(Func<PhotoEnhanceUi, PhotoEnhanceUi> fn)
    {
        PhotoEnhanceUi next;
        lock (_lock)
        {
            next = fn(_ui);
            // Returning the same instance means no change: no swap and no Changed event.
            if (ReferenceEquals(next, _ui)) return;
            _ui = next;
        }
        // Raised outside the lock so a slow handler never blocks other threads' updates.
        Changed?.Invoke(next);
    }

    // ------- lifecycle -------

    /// Loads capabilities, history and the active job in one call. A failure lands as Ui.Problem.
    public async Task OpenAsync()
    {
        // A session cancelled by Close gets a fresh token, so it can be opened again.
        if (_life.IsCancellationRequested) _life = new();
        var ct = _life.Token;
        // If a load was already running, the new draft is built from capabilities alone instead of
        // merging the current draft.
        var wasLoading = Ui.Loading;
        Update(u => u with { Loading = true });
        PhotoEnhanceOpened opened;
        try
        {
            opened = await _jobs.OpenAsync(Photo, Ui.Draft.PhotoKind ?? _kindHint, ct);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e)
        {
            Update(u => u with { Loading = false, Problem = AsProblem(e) });
            return;
        }
        var caps = opened.Capabilities;
        Update(u =>
        {
            PhotoEnhanceDraft draft;
            if (caps == null)
                draft = u.Draft with { PhotoKind = u.Draft.PhotoKind ?? _kindHint };
            else if (_quick)
            {
                // quick path: only the primary operation stays preselected
                var full = PhotoEnhanceDrafts.ForCapabilities(caps, null);
                // Keeps only the operations equal to the primary one; with no match the list is
                // empty.
                draft = full with { Operations = full.Ops.Where(x => x == caps.Primary).ToList() };
            }
            else
                draft = PhotoEnhanceDrafts.ForCapabilities(caps, wasLoading ? null : u.Draft);
            return u with
            {
                Loading = false, Caps = caps, History = opened.History, Draft = draft,
                Job = opened.Job ?? u.Job, PendingStart = opened.PendingStart,
                Problem = opened.Problem, Offline = false,
            };
        });

        // A restored running job is watched; the quote is skipped until it reaches a terminal state.
        var job = opened.Job;
        if (job is { } resumed && !PhotoEnhanceJobFacts.IsTerminal(resumed.State))
            Watch(resumed);

        // A job that is still running gets no quote; its terminal handler re-quotes later.
        if (caps != null && (job == null || PhotoEnhanceJobFacts.IsTerminal(job.State)))
            Requote(true);
    }

    // ------- draft actions (each re-quotes after a beat) -------

    /// Retry helper for the load-failure panel.
    public Task ReloadAsync()
    {
        Update(u => u with { ApplyProblem = null, Problem = null });
        return OpenAsync();
    }

    public void UpdateDraft(Func<PhotoEnhanceDraft, PhotoEnhanceDraft> fn)
    {
        var changed = false;
        Update(u =>
        {
            var d = fn(u.Draft);
            // An unchanged draft causes no state change and no re-quote.
            if (Equals(d, u.Draft)) return u;
            changed = true;
            // an edited draft clears every problem except a job problem
            return u with
            {
                Draft = d,
                Problem = u.Problem is { Scope: PhotoEnhanceProblemScope.Job } ? u.Problem : null,
            };
        });
        if (changed) Requote(false);
    }

    public void ToggleOp(string op) => UpdateDraft(d => PhotoEnhanceDrafts.Toggle(d, op));

    // `null` turns the current background off; selecting the current background again changes nothing.
    public void SetBackground(string? op) => UpdateDraft(d =>
    {
        var current = PhotoEnhanceScreenModel.SelectedBackground(d);
        // Toggling the current background turns it off. Toggling a different one selects it,
        // assuming Toggle swaps backgrounds.
        return op == null && current != null ? PhotoEnhanceDrafts.Toggle(d, current)
             : op != null && op != current ? PhotoEnhanceDrafts.Toggle(d, op)
             : d;
    });

    /// Fire-and-forget form of <see cref="SetKindAsync"/>.
    public void SetKind(string kind) => _ = SetKindAsync(kind);

    /// Switches the photo kind, drops the shown quote, then loads capabilities for the new kind and
    /// re-quotes. Only the newest switch applies.
    public async Task SetKindAsync(string kind)
    {
        if (Ui.Draft.PhotoKind == kind) return;
        var gen = Interlocked.Increment(ref _kindGen);
        // Cancelling and bumping the generation together means an old-kind quote is dropped
        // whether it is still in flight or already returned.
        _quoteCts?.Cancel();    // a quote for the old kind must never show
        Interlocked.Increment(ref _quoteGen);
        Update(u => u with
        {
            Draft = PhotoEnhanceDrafts.SetPhotoKind(u.Draft, kind),
            Quote = null, Quoting = false,
            Problem = u.Problem is { Scope: PhotoEnhanceProblemScope.Job } ? u.Problem : null,
        });
        PhotoEnhanceCapabilities? caps;
        try { caps = await _jobs.CapabilitiesAsync(Photo, kind, _life.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception e)
        {
            // A newer kind switch, or a kind changed by other means, makes this failure stale, so
            // it is ignored.
            if (gen != Volatile.Read(ref _kindGen) || Ui.Draft.PhotoKind != kind) return;
            var offline = AsProblem(e);
            // A network failure only marks the session offline and keeps any existing problem.
            Update(u => u with { Offline = offline.IsNetwork, Problem = offline.IsNetwork ? u.Problem : offline });
            return;
        }
        // Same staleness rule as the failure path: only the newest switch may replace
        // capabilities.
        if (gen != Volatile.Read(ref _kindGen) || Ui.Draft.PhotoKind != kind) return;
        Update(u => u with { Caps = caps, Draft = PhotoEnhanceDrafts.ForCapabilities(caps, u.Draft) });
        await RequoteAsync(true);
    }

    public void SetWish(string w) => UpdateDraft(d => PhotoEnhanceDrafts.SetWish(d, w));

    public void Rotate() => UpdateDraft(d => PhotoEnhanceDrafts.Rotate(d, true));

    public void SetRatio(string r) => UpdateDraft(d => PhotoEnhanceDrafts.SetRatio(d, r));

    public void ResetGeometry() => UpdateDraft(PhotoEnhanceDrafts.ResetGeometry);

    public void SetPeopleConsent(bool on) => UpdateDraft(d => d with { PeopleConsent = on });

    // ------- quote -------

    /// The debounce owner: a toggled switch cancels the previous quote and shadows it by
    /// generation. Immediate calls (entry, explicit re-quote) skip the delay but still shadow.
    public void Requote(bool immediate = false) => _ = RequoteAsync(immediate);

    public async Task RequoteAsync(bool immediate = false)
    {
        _quoteCts?.Cancel();
        var gen = Interlocked.Increment(ref _quoteGen);
        var s = Ui;
        if (PhotoEnhanceDrafts.PlanError(s.Draft) != null || s.Caps == null)
        {
            // no quote while the plan is invalid or capabilities are missing
            Update(u => u with { Quote = null, Quoting = false });
            return;
        }
        // Linked to the session token so Close also cancels a pending quote.
        var cts = _quoteCts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        Update(u => u with { Quoting = true });
        try
        {
            // A zero or negative debounce means no delay.
            if (!immediate && _debounce > TimeSpan.Zero)
                await Task.Delay(_debounce, cts.Token);
            var quote = await _jobs.QuoteAsync(Photo, Ui.Draft, null, _locale, cts.Token);
            // A newer quote call has started since this one; its result must not overwrite the
            // newer one.
            if (gen != Volatile.Read(ref _quoteGen)) return;
            Update(u => u with { Quote = quote, Quoting = false });
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            if (gen != Volatile.Read(ref _quoteGen)) return;
            var p = AsProblem(e);
            Update(u => u with { Quote = null, Quoting = false, Problem = p, Offline = p.IsNetwork });
        }
    }

    /// Quotes without delay. A free-redo quote is only returned, never stored as the shown quote.
    private async Task<PhotoEnhanceQuote?> QuoteNowAsync(string? freeRedoOf = null)
    {
        _quoteCts?.Cancel();
        // Bumping the generation discards any debounced quote still in flight, so it cannot
        // overwrite this one.
        Interlocked.Increment(ref _quoteGen);
        Update(u => u with { Quoting = true, Problem = null });
        try
        {
            var q = await _jobs.QuoteAsync(Photo, Ui.Draft, freeRedoOf, _locale, _life.Token);
            // A free-redo quote is priced for `redo_of` and must not replace the quote shown for
            // the normal start.
            Update(u => freeRedoOf != null ? u with { Quoting = false } : u with { Quote = q, Quoting = false });
            return q;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception e)
        {
            var p = AsProblem(e);
            Update(u => u with { Quoting = false, Problem = p, Offline = p.IsNetwork });
            return null;
        }
    }

    // ------- run (Start / Redo) -------

    /// A shown quote that is no longer usable is re-quoted instead of started — tapping faster than
    /// the debounce must never spend paid uses on a stale quote. Captures the draft's geometry for the
    /// start. One run at a time (`Interlocked` — actions fire off the UI thread).
    public async Task RunAsync(string? freeRedoOf = null)
    {
        // Rejects a second run while one is starting or running. The busy flag is set atomically
        // and cleared in the finally below, including on the early returns, so a failed or skipped
        // run never leaves the session locked.
        if (Ui.Running || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
        // The snapshot is taken before any await, so the geometry sent at start is the draft as it
        // was when the run was requested, not as it is after the quote call.
        var u0 = Ui;
        var quote = u0.Quote;
        if (freeRedoOf != null)
        {
            // A free redo always gets its own quote for the rejected version; with no quote
            // (failure or cancellation) nothing starts.
            quote = await QuoteNowAsync(freeRedoOf);
            if (quote == null) return;
        }
        else if (!_jobs.QuoteUsable(quote))
        {
            // An unusable shown quote only triggers a fresh quote; the caller must start again, so
            // no job ever starts on a quote the user did not see.
            await QuoteNowAsync();
            return;
        }
        Update(u => u with
        {
            Starting = true, Problem = null, ApplyProblem = null,
            AppliedVersionId = null, CanceledJobId = null,
        });
        try
        {
            var job = await _jobs.StartAsync(Photo, quote!, PhotoEnhanceDrafts.GeometryOf(u0.Draft), _life.Token);
            Update(u => u with { Starting = false, PendingStart = false, Offline = false, Job = job });
            Watch(job);
        }
        catch (OperationCanceledException) { Update(u => u with { Starting = false }); }
        catch (Exception e)
        {
            var p = AsProblem(e);
            // The store may already hold a pending start from this attempt; that, not the
            // exception, decides whether the offline retry affordance is shown.
            var pending = _jobs.Store.Get(Photo)?.PendingStart != null;
            Update(u => u with
            {
                Starting = false, PendingStart = pending,
                Offline = p.IsNetwork, Problem = p.IsNetwork ? null : p,
            });
            // These two codes mean the quote no longer matches the server, so a new one is fetched
            // at once. Network failures keep the old quote and only flip Offline.
            if (!p.IsNetwork && p.Code is "quote_expired" or "source_changed")
                Requote(true);
        }
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    /// Paid redo: records the decision on the current job first, then re-quotes and starts.
    public async Task RedoPaidAsync()
    {
        var job = Ui.Job;
        if (job != null)
            await Swallow(() => _jobs.DecideAsync(job.JobId, "redo_paid",
                    PhotoEnhanceJobFacts.LatestResult(job)?.VersionId, null, _life.Token));
        // Quoting first lets RunAsync see a fresh quote. If that quote fails, RunAsync finds it
        // unusable and re-quotes instead of starting.
        await RequoteAsync(true);
        await RunAsync();
    }

    /// Free redo: `redo_of` is the rejected version (the latest result, else the last one listed).
    public async Task RedoFreeAsync()
    {
        var job = Ui.Job;
        if (job == null) return;
        // Falls back to the last listed result when the job reports no latest one; with neither
        // there is nothing to redo.
        var redoOf = PhotoEnhanceJobFacts.LatestResult(job)?.VersionId ?? job.Results.LastOrDefault()?.VersionId;
        if (redoOf == null) return;
        await Swallow(() => _jobs.DecideAsync(job.JobId, "redo_free", redoOf, null, _life.Token));
        await RunAsync(redoOf);
    }

    /// Offline affordance: retries a recorded pending start; with none, reloads the session.
    public async Task CheckConnectionAsync()
    {
        try
        {
            var job = await _jobs.RetryStartAsync(Photo, _life.Token);
            if (job == null) { await ReloadAsync(); return; }
            Update(u => u with { PendingStart = false, Offline = false, Job = job, Problem = null });
            Watch(job);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            var p = AsProblem(e);
            var pending = _jobs.Store.Get(Photo)?.PendingStart != null;
            Update(u => u with
            {
                Offline = p.IsNetwork, Problem = p.IsNetwork ? null : p, PendingStart = pending,
            });
        }
    }

    // ------- watch -------

    /// One stream at a time (a new Watch cancels the old).
    private void Watch(PhotoEnhanceJob job)
    {
        _watchCts?.Cancel();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _watchCts = cts;
        _ = WatchLoopAsync(job, cts.Token);
    }

    private async Task WatchLoopAsync(PhotoEnhanceJob job, CancellationToken ct)
    {
        // Yielding makes Watch return before the first stream read, so the caller never runs the
        // stream inline while holding state.
        await Task.Yield();    // never run the stream synchronously under Watch()'s caller
        try
        {
            await foreach (var ev in _jobs.WatchAsync(job.JobId, job, ct))
            {
                switch (ev)
                {
                    case PhotoEnhanceWatch.Update { Job: var j }:
                        // Only a failed job sets a problem; any other update clears the problem
                        // shown.
                        Update(u => u with { Job = j, Offline = false, Problem = j.State == "failed" ? PhotoEnhanceProblem.FromJobFailure(j.Failure) : null });
                        if (PhotoEnhanceJobFacts.IsTerminal(j.State)) await OnFinishedAsync(j);
                        break;
                    case PhotoEnhanceWatch.Offline o:
                        Update(u => u with { Offline = o.IsOffline });
                        break;
                    case PhotoEnhanceWatch.Problem p:
                        Update(u => u with { Problem = p.Value });
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            var p = AsProblem(e);
            // A network error during the stream marks the session offline and keeps the shown
            // problem.
            Update(u => u with { Problem = p.IsNetwork ? u.Problem : p, Offline = p.IsNetwork });
        }
    }

    private async Task OnFinishedAsync(PhotoEnhanceJob j)
    {
        // The canceled id is set before the reloads so the Ui can show the cancellation right
        // away.
        if (j.State == "canceled") Update(u => u with { CanceledJobId = j.JobId });
        await ReloadHistoryAsync();
        await RefreshCapabilitiesAsync();   // consumed uses / new photo_revision
        // a canceled job gets no new quote
        if (j.State != "canceled") Requote(true);
    }

    /// After a job ends the revision and remaining uses may have changed; refresh them while the kind
    /// is still the one asked for.
    private async Task RefreshCapabilitiesAsync()
    {
        var kind = Ui.Draft.PhotoKind ?? _kindHint;
        try
        {
            // Failures are ignored and the previous capabilities stay.
            var caps = await _jobs.CapabilitiesAsync(Photo, kind, _life.Token);
            // Capabilities fetched for a kind the user has since left are dropped.
            Update(u => (u.Draft.PhotoKind ?? _kindHint) == kind ? u with { Caps = caps } : u);
        }
        catch (Exception e) when (e is not OperationCanceledException) { }
        catch (OperationCanceledException) { }
    }

    // ------- decisions / cancel / keep -------

    /// Marks the photo's result as seen.
    public void MarkSeen() => _jobs.MarkSeen(Photo);

    /// Whether the current job can still be canceled; the jobs service decides.
    public bool CanCancel() => _jobs.CanCancel(Ui.Job);

    public async Task CancelAsync()
    {
        var job = Ui.Job;
        if (job == null) return;
        try
        {
            var next = await _jobs.CancelAsync(job.JobId, _life.Token);
            // the returned job replaces the active one; its id is remembered as canceled
            Update(u => u with { Job = next, CanceledJobId = job.JobId });
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Update(u => u with { Problem = AsProblem(e) }); }
    }

    public async Task ReloadHistoryAsync()
    {
        try
        {
            var page = await _jobs.HistoryAsync(Photo, "all", null, _life.Token);
            Update(u => u with { History = page });
        }
        catch (Exception e) when (e is not OperationCanceledException) { }
        catch (OperationCanceledException) { }
    }

    public async Task MoreHistoryAsync()
    {
        var page = Ui.History;
        if (page == null) return;
        try
        {
            var next = await _jobs.MoreHistoryAsync(Photo, page, "all", _life.Token);
            Update(u => u with { History = next });
        }
        catch (Exception e) when (e is not OperationCanceledException) { }
        catch (OperationCanceledException) { }
    }

    public Task RateAsync(bool up, string? reason = null)
    {
        var job = Ui.Job;
        if (job == null) return Task.CompletedTask;
        var vid = PhotoEnhanceJobFacts.LatestResult(job)?.VersionId;
        return Swallow(() => _jobs.DecideAsync(job.JobId, up ? "rated_up" : "rated_down", vid, reason, _life.Token));
    }

    public async Task KeepOriginalAsync()
    {
        var job = Ui.Job;
        if (job == null) return;
        // records the decline against the latest result
        var vid = PhotoEnhanceJobFacts.LatestResult(job)?.VersionId;
        await Swallow(() => _jobs.DecideAsync(job.JobId, "declined", vid, null, _life.Token));
        _jobs.MarkSeen(Photo);
        // Marking the latest result as applied hides the apply choice for it, though the photo is
        // unchanged.
        Update(u => u with { AppliedVersionId = vid });
    }

    // ------- apply -------

    public async Task ApplyAsync(string? versionId = null)
    {
        var s = Ui;
        if (s.Caps is not { } caps || s.Applying) return;
        var vid = versionId ?? PhotoEnhanceJobFacts.LatestResult(s.Job)?.VersionId;
        if (vid == null) return;
        // freshest revision wins: a second apply after our own undo (or any write in between) must
        // hit 409 honestly instead of being "no-op idempotent" back to the previous state
        var pv = string.IsNullOrWhiteSpace(s.LastApply?.PhotoRevision) ? caps.PhotoRevision : s.LastApply!.PhotoRevision;
        Update(u => u with { Applying = true, ApplyProblem = null });
        try
        {
            var r = await _jobs.ApplyAsync(Photo, vid, pv,
                    vid == "original" ? PhotoEnhanceDrafts.GeometryOf(s.Draft) : null,
                    _life.Token);
            await AppliedAsync(r, vid);
        }
        catch (OperationCanceledException) { Update(u => u with { Applying = false }); }
        catch (Exception e)
        {
            var p = AsProblem(e);
            // Rescoped so a network failure shows in the apply panel, not the session-wide one.
            if (p.IsNetwork) p = p with { Scope = PhotoEnhanceProblemScope.Apply };
            Update(u => u with { Applying = false, ApplyProblem = p });
        }
    }

    /// Retries the recorded apply; when there is none left, starts a fresh apply.
    public async Task RetryApplyAsync()
    {
        Update(u => u with { Applying = true, ApplyProblem = null });
        try
        {
            var r = await _jobs.RetryApplyAsync(Photo, _life.Token);
            if (r == null)
            {
                // Applying must be reset first, because ApplyAsync returns at once while it is
                // set.
                Update(u => u with { Applying = false });
                await ApplyAsync();
                return;
            }
            await AppliedAsync(r, r.VersionId);
        }
        catch (OperationCanceledException) { Update(u => u with { Applying = false }); }
        catch (Exception e) { Update(u => u with { Applying = false, ApplyProblem = AsProblem(e) }); }
    }

    public async Task UndoApplyAsync()
    {
        var r = Ui.LastApply;
        if (r == null) return;
        try
        {
            var next = await _jobs.RevertAsync(r.ApplyId, r.PhotoRevision, _life.Token);
            Update(u =>
            {
                // Capabilities are changed in place so the next apply falls back to the reverted
                // revision. LastApply is cleared below.
                if (u.Caps != null) u.Caps.PhotoRevision = next.PhotoRevision;
                return u with { LastApply = null, AppliedVersionId = null };
            });
            _onApplied?.Invoke(next);
            await ReloadHistoryAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Update(u => u with { ApplyProblem = AsProblem(e) }); }
    }

    private async Task AppliedAsync(PhotoEnhanceApplyResult r, string versionId)
    {
        Update(u =>
        {
            // Changed in place, so later applies read the new revision even from capabilities.
            if (u.Caps != null) u.Caps.PhotoRevision = r.PhotoRevision;
            return u with
            {
                Applying = false, ApplyProblem = null, AppliedVersionId = versionId, LastApply = r,
                // keep the client draft matched to the server-reset geometry
                Draft = versionId == "original" ? PhotoEnhanceDrafts.ResetGeometry(u.Draft) : u.Draft,
            };
        });
        _jobs.MarkSeen(Photo);
        _onApplied?.Invoke(r);
        await ReloadHistoryAsync();
    }

    // ------- teardown -------

    /// Cancels debounces, the SSE stream and pending calls. The jobs service (and its store) keep
    /// running.
    public void Close()
    {
        // The quote and stream tokens are linked to the session one, so cancelling it alone would
        // also stop them. The explicit cancels make the intent plain.
        _quoteCts?.Cancel();
        _watchCts?.Cancel();
        _life.Cancel();
    }

    // ------- helpers -------

    /// Best-effort call: every failure, cancellation included, is ignored.
    private static async Task Swallow(Func<Task> f)
    {
        // Used for decisions and ratings, whose failure must never block the flow that follows.
        try { await f(); }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    /// Structured decodes already arrive as PhotoEnhanceException; HttpRequestException and IOException
    /// are network conditions. Anything else becomes a non-network "internal_error".
    internal static PhotoEnhanceProblem AsProblem(Exception e) => e is PhotoEnhanceException pe ? pe.Problem
        : e is HttpRequestException or IOException ? PhotoEnhanceProblem.Network()
        : new PhotoEnhanceProblem("internal_error", true, PhotoEnhanceProblemScope.Request, 0, null);
}
